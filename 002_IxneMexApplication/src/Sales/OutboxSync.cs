/*
 * Sends the outbox's sales to the database: each is posted with SaleService.PostOfflineAsync and
 * taken out of the outbox once the database has it; while the connection is down the rest stay.
 */
namespace IxneMex.Application.Sales;

public sealed class OutboxSync(SaleOutbox outbox, SaleService sales)
{
    /// <summary>The number of sales posted now; a sale the database already held leaves the outbox uncounted.</summary>
    public async Task<int> SyncAsync(Func<Exception, bool> isConnectionFailure)
    {
        var sent = 0;
        foreach (var sale in outbox.Pending())
        {
            try
            {
                var posted = await sales.PostOfflineAsync(sale);
                // A sale refused by the checks stays queued; the refusal is in the audit log.
                if (!posted.Ok) continue;
                outbox.Remove(sale.Id);
                if (posted.Value) sent++;
            }
            catch (Exception e) when (isConnectionFailure(e))
            {
                break;
            }
        }
        return sent;
    }
}
