/*
 * Lets the cashier discount a line or the whole invoice and bring back a held basket. EditDiscount
 * asks for a value and an approver, then picks one of four cart setters from whether a line was
 * passed and whether the value is a percent. RecallAsync loads a held basket into the cart, then
 * restores the shareholder number and customer name from it. Both methods call Sync after changing
 * the cart and before Show, so the bar shows the new totals. Failures go through FailKey and stop
 * there.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Common;
using IxneMex.Application.Models;
using IxneMex.Application.Sales;
using IxneMex.Application.Security;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Domain.Entities;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class CashierViewModel
{
    private async Task EditDiscount(CartLine? line, bool percent)
    {
        if (Ui is null) return;
        // A cancelled prompt returns null and ends the edit before any approval is asked.
        var asked = await Ui.AskAmount();
        if (asked is null) return;
        var (value, _) = asked.Value;

        var approver = await Ui.ConfirmApproval(percent ? "item.invoicePct" : "item.invoiceAmt", new(), Kind.DISCOUNT);
        if (approver is null) return;

        // Example: line null and percent true calls SetInvoiceDiscountPercent(value); a line with
        // percent false calls SetLineDiscount(line, value).
        var result = line is null
            ? (percent ? _cart.SetInvoiceDiscountPercent(value) : _cart.SetInvoiceDiscount(value))
            : (percent ? _cart.SetLineDiscountPercent(line, value) : _cart.SetLineDiscount(line, value));

        // On a rejected discount the method returns before Sync, so the bill is not refreshed.
        if (!result.Ok) { FailKey(result.ErrorKey); return; }
        Sync();

        var what = line is null ? Loc.T("pos.invoiceDiscount") : Name(line.Item);
        var suffix = approver is null ? "" : $"  ·  {Loc.F("pos.approvedBy", approver.FullName)}";
        // A percent shows as the quantity format plus "%", and an amount uses the money format M.
        var shown = percent ? $"{Num.Qty(value)}%" : M(value);
        Show(BarState.Ok, what, $"{Loc.F("pos.discountApplied", shown)}{suffix}",
             line is null ? Total : M(line.Total));
    }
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
