/*
 * Posts stock movements against balance rows keyed by product, variant and batch, and wraps whole
 * documents in one database transaction. RunAsync opens a context and a transaction and hands the
 * context to a caller-supplied delegate, which calls PostAsync once per line. RunAsync then saves
 * and commits; PostAsync itself never saves. Balance rows read in PostAsync stay under an update
 * lock until that transaction ends, and each post adds an audit movement next to the balance
 * change. Rule and persistence failures come back as a Result carrying a translation key instead
 * of an exception.
 */
using Microsoft.EntityFrameworkCore;

using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Security;
using IxneMex.Domain.Inventory;

namespace IxneMex.Application.Inventory;

// Inventory-rule violation. The message is a translation key ("err.stock.notEnough") that
// the UI maps through its localisation catalogue — no user-facing text lives in the core.
// Posting runs inside the shared transaction, so the caller's catch rolls everything back.
public sealed class StockRuleException(string errorKey) : Exception(errorKey)
{
    /// <summary>
    /// RunAsync returns this key as the failure result.
    /// </summary>
    public string ErrorKey { get; } = errorKey;
}

// The single place that mutates stock. Every document that moves goods (a purchase receipt,
// a sale, later transfers / adjustments / stocktakes) posts through here: it takes the
// balance row under an update lock, applies the delta, and writes the audit movement —— so
// on-hand can never drift away from the movement history.
public sealed class StockLedger
{
    /// <summary>
    /// The session supplies the user and terminal stamped on each movement, and the clock supplies
    /// its timestamp.
    /// </summary>
    private readonly ISessionContext _session;
    private readonly IClock _clock;

    public StockLedger(ISessionContext session, IClock clock)
    {
        _session = session;
        _clock = clock;
    }

    // signedQty > 0 brings goods in; < 0 takes them out. A take-out below zero throws unless
    // allowNegative — callers that genuinely receive in the same step (inter-branch transfer
    // arrives before dispatch is typed, opening balance) opt out.
    public async Task<StockBalance> PostAsync(
        IAppDbContext db,
        int productId,
        int? variantId,
        int? batchId,
        int? serialId,
        decimal signedQty,
        MovementType type,
        decimal unitCost,
        string? reason,
        string? documentRef,
        bool allowNegative = false)
    {
        // Locked read: nobody may post the same balance row between our read and our write.
        // Already-fetched (tracked) rows satisfy the read first — a transactional FromSql
        // would otherwise create a DUPLICATE tracked entity for the same key (the "instance
        // cannot be tracked" bug). Concurrency on the DB-level lock still kicks in for rows
        // we create ourselves and later documents.
        int vid = variantId ?? -1, bid = batchId ?? -1;
        // The C# lookup over Local matches null to null directly, while the SQL maps NULL to -1 on
        // both sides. For a post with no variant or batch, vid and bid are -1, so only rows whose
        // VariantId and BatchId are NULL match.
        var balance =
            db.StockBalances.Local.FirstOrDefault(x => x.ProductId == productId
                && x.VariantId == variantId && x.BatchId == batchId)
            ?? (await db.StockBalances.FromSqlInterpolated($@"
                SELECT * FROM StockBalances WITH (UPDLOCK, HOLDLOCK)
                WHERE ProductId = {productId} AND ISNULL(VariantId, -1) = {vid} AND ISNULL(BatchId, -1) = {bid}")
                .ToListAsync()).FirstOrDefault();

        // With no existing row, a new one is added to the context so the save inserts it. Later
        // posts for the same key in this context then find it through Local.
        if (balance is null)
        {
            balance = new StockBalance { ProductId = productId, VariantId = variantId, BatchId = batchId };
            db.StockBalances.Add(balance);
        }

        // Only outflows are checked, and reaching exactly zero is allowed: OnHand 5 with signedQty
        // -7 gives -2 and throws, while -5 passes.
        if (!allowNegative && signedQty < 0 && balance.OnHand + signedQty < 0)
            throw new StockRuleException("err.stock.notEnough");

        // The change stays on the tracked row and is written only when the surrounding RunAsync
        // saves.
        balance.OnHand += signedQty;

        // Reason is cut to 300 characters, and UserName becomes an empty string when no user is
        // signed in.
        db.StockMovements.Add(new StockMovement
        {
            AtUtc = _clock.UtcNow,
            ProductId = productId,
            VariantId = variantId,
            BatchId = batchId,
            SerialId = serialId,
            Qty = signedQty,
            Type = type,
            UnitCost = unitCost,
            Reason = reason?.Length > 300 ? reason[..300] : reason,
            DocumentRef = documentRef,
            UserId = _session.User?.Id,
            UserName = _session.User?.UserName ?? "",
            TerminalCode = _session.TerminalCode
        });

        return balance;
    }

    // Runs the document inside one transaction: commit on success, roll back on ANY failure.
    // StockRuleException already carries a translation key; everything else is normalised to
    // the shared persistence messages.
    public static async Task<Result> RunAsync(IAppDbContextFactory factory, Func<IAppDbContext, Task> work)
    {
        await using var db = factory.Create();
        // The transaction begins before work runs, so the update locks taken in PostAsync are held
        // until commit or rollback.
        await using var tx = await db.Database.BeginTransactionAsync();
        try
        {
            await work(db);
            // Saving before commit lets a concurrency or constraint failure reach the catch while
            // the transaction is still open. Leaving without a commit lets disposal of tx roll
            // everything back.
            await db.SaveChangesAsync();
            await tx.CommitAsync();
            return Result.Success;
        }
        catch (StockRuleException ex)
        {
            return Result.Fail(ex.ErrorKey);
        }
        catch (Exception ex)
        {
            return Result.Fail(PersistenceErrorMessages.IsConcurrencyConflict(ex)
                ? PersistenceErrorMessages.ConcurrentSaveKey : PersistenceErrorMessages.SaveFailedKey);
        }
    }
}
