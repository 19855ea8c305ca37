/*
 * Lets the cashier bring back a held basket. RecallAsync loads a held basket into the cart, then
 * restores the shareholder number and customer name from it. It calls Sync after changing
 * the cart and before Show, so the bar shows the new totals. Failures go through FailKey and stop
 * there.
 */
using CommunityToolkit.Mvvm.Input;
using IxneMex.Desktop.Localization;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class CashierViewModel
{
    /// <summary>
    /// One held cart back. It replaces whatever is on the screen.
    /// </summary>
    [RelayCommand]
    private async Task RecallAsync(HeldItem? item)
    {
        if (item is null) return;
        // The panel closes first, so it is already gone when the fetch fails.
        ClosePanel();

        try
        {
            var fetched = await _held.RecallAsync(item.Row.Id);
            if (!fetched.Ok) { FailKey(fetched.ErrorKey); return; }

            // Rows that no longer resolve are skipped, and the bill says so
            // rather than quietly showing a cart the cashier did not have.
            var skipped = _cart.Restore(fetched.Value, _catalog.Resolve);

            // The system's shareholder no is per invoice, not per session:
            // put back the one this basket was keyed with, not today's.
            ShareholderNo = _cart.ShareholderNo ?? "";

            // With no customer on the cart, or a name lookup that returns null, the field is set
            // to an empty string.
            CustomerName = _cart.CustomerId is { } cid ? await _customers.NameAsync(cid) ?? "" : "";

            Sync();
            // The last line is selected, or null when no line was restored.
            SelectedLine = Lines.LastOrDefault();

            // Any skipped row turns the bar to Warn and replaces the line count with the skipped
            // count.
            Show(skipped == 0 ? BarState.Ok : BarState.Warn,
                 Loc.F("pos.recalled", item.Row.Id),
                 skipped == 0
                     ? Loc.F("pos.lines", _cart.Lines.Count)
                     : Loc.F("pos.recalledSkipped", skipped),
                 Total);
        }
        catch (Exception ex)
        {
            // Any exception is logged and shown as a general error, and the cart is left as
            // Restore last set it.
            App.WriteLog(ex);
            FailKey("err.unexpected");
        }
    }

}
