/*
 * Takes a sale from payment entry to a completed, printed receipt; it also reprints the last
 * receipt and handles the manual drawer kick. Enter on the payment panel goes through
 * PayEnterAsync. It confirms a pending card, adds typed cash, or finishes once PayComplete holds.
 * FinishAsync hands the cart and the Payments list to the sale service and clears the screen
 * before printing, so a printer problem never leaves a completed sale on screen. PrintAsync turns
 * the printer's result into a short suffix that every caller appends to the status bar.
 */
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Sales;
using IxneMex.Application.Security;
using IxneMex.Domain.Inventory;
using IxneMex.Domain.Sales;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Desktop.Printing;
using System.Threading.Tasks;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class CashierViewModel
{
    [RelayCommand]
    private void DeclineCard()
    {
        // Does nothing unless a card payment is waiting for confirmation. No payment is added for
        // a declined card.
        if (CardMethod is not { } method) return;
        CardMethod = null;
        Fail(Loc.F("pay.declined", Loc.T($"pay.method.{method}")), Loc.T("pay.declinedHint"));
    }

[RelayCommand]
    private async Task RemovePaymentAsync(PaymentItem? item)
    {
        if (item is null) return;
        // A credit payment stays fixed on the sale and cannot be removed here.
        if (item.Method == PaymentMethod.Credit)
        {
            PayError = Loc.T("ret.creditFixed");
            return;
        }
        Payments.Remove(item);
        RefreshPay();
        // Only non-cash removals are announced and audited, with method, amount and reference.
        // Cash removals just refresh the totals.
        if (item.Method != PaymentMethod.Cash)
        {
            Show(BarState.Prompt, Loc.F("pay.removedCard", Loc.T($"pay.method.{item.Method}"), item.AmountText),
                Loc.T("pay.removedCardHint"), "");
            try
            {
                // An audit failure is only logged; the payment stays removed.
                await _audit.WriteAsync("sale.payment.removed", "Sale", null,
                    $"{item.Method} {item.Amount} ref {item.Reference}");
            }
            catch (Exception e) { App.WriteLog(e); }
        }
    }

/// <summary>One press of Enter on the payment panel. A scan from the barcode gun is never an
/// amount; a typed number is taken as cash.</summary>
private async Task PayEnterAsync()
{
    // Reading the buffer empties it. Entry is cleared at once so the field is blank whatever
    // branch follows.
    var scan = _buffer.Enter(Environment.TickCount64);
    Entry = "";
    // Checked before anything else, so a scan can neither confirm a pending card nor be taken as a
    // cash amount.
    if (scan is not null && scan.FromScanner)
    {
        Fail(Loc.T("pay.scanWhilePaying"), Loc.T("pay.lockedHint"));
        return;
    }
    // While a card is pending, Enter confirms it, and any typed text is discarded.
    if (CardMethod is not null) { ConfirmCard(); return; }
    if (scan is not null)
    {
        // A typed "5" adds 5 in cash. Zero, a negative or unparsable text sets an error, and so
        // does any amount once nothing remains due.
        if (!Num.TryParse(scan.Code, out var number) || number <= 0) { PayError = Loc.T("err.number"); return; }
        if (Remaining <= 0) { PayError = Loc.T("err.pay.notNeeded"); return; }
        AddPayment(PaymentMethod.Cash, number, null);
        return;
    }
    // An empty Enter finishes a fully paid sale; otherwise PayCash handles it with no amount.
    if (PayComplete) { await FinishAsync(); return; }
    PayCash(null);
}

[RelayCommand]
    private async Task FinishAsync()
    {
        if (!PayComplete) { PayError = Loc.T("err.pay.notEnough"); return; }
        PayError = null;
        try
        {
            // The service receives the cart itself plus a copy of the payments as inputs. A
            // refusal leaves the cart and payments untouched, so the cashier can correct them and
            // retry.
            var result = await _sales.CompleteAsync(_cart,
                Payments.Select(p => new PaymentInput(p.Method, p.Amount, p.Reference)).ToList());
            if (!result.Ok)
            {
                PayError = Loc.T(result.ErrorKey);
                System.Media.SystemSounds.Hand.Play();
                return;
            }
            var receipt = result.Value;
            // Computed before ClearAfterSale empties Payments. Overpaying counts as cash because
            // change leaves the drawer. For example, total 5.000 paid by card 5.000 gives false
            // and no drawer kick; card 3.000 plus cash 2.000 gives true.
            bool hadCash = Payments.Any(p => p.Method == PaymentMethod.Cash) || PaidTotal > _cart.Totals.Total;
            // Checked before ClearAfterSale empties Payments.
            if (Payments.Any(p => p.Method == PaymentMethod.Credit)) CreditUsed();
            // The screen is reset before printing; the receipt survives only in the local
            // variable.
            ClearAfterSale();
            // A successful online completion clears any offline state left by earlier sales.
            if (IsOffline) { IsOffline = false; UpdateOfflineText(); }
            var print = await PrintAsync(ReceiptLayout.Receipt(receipt, _store, await HardwareAsync(), _currency),
                receipt.Number, hadCash);
            // The big amount is the change when there is any, otherwise the sale total.
            Show(BarState.Ok, Loc.F("pay.done", receipt.Number),
                (receipt.Change > 0 ? Loc.F("pay.changeDue", M(receipt.Change)) : Loc.T("pay.noChange"))
                + print,
                receipt.Change > 0 ? M(receipt.Change) : M(receipt.Total));
        }
        catch (Exception e)
        {
            // FinishOfflineAsync gets the first chance at the exception; only when it returns
            // false is the error logged and shown.
            if (await FinishOfflineAsync(e)) return;
            App.WriteLog(e);
            PayError = Loc.F("err.unexpected", e.Message);
        }
    }

    private void ClearAfterSale()
    {
        // A fresh cart drops the customer id and every line together. ShareholderNo and
        // CustomerName are cleared by hand because they live outside the cart.
        _cart = new Cart(_currency.Decimals);
        Payments.Clear();
        ShareholderNo = "";
        CustomerName = "";
        Sync();
        Panel = CashierPanel.None;
    }

    private Task<HardwareSettings> HardwareAsync() => _hardware.GetAsync();

    /// <summary>
    /// One receipt, three fates: the printer, a saved file, or an honest note when printing
    /// failed. A sale that cannot be printed still stands.
    /// </summary>
    private async Task<string> PrintAsync(
        System.Windows.FrameworkElement page, string name, bool kickDrawer = false)
    {
        // A failed print is reported, not thrown; the sale already stands.
        var r = await _printer.PrintAsync(page, name, kickDrawer);
        if (!r.Ok)
        {
            System.Media.SystemSounds.Hand.Play();
            // Returns a separator, the localized error and, when given, the printer's detail in
            // brackets, to be appended to the bar detail.
            return "   ·   " + Loc.T(r.ErrorKey) + (r.Detail is null ? "" : " (" + r.Detail + ")");
        }
        // A saved file is reported by its file name only, without the folder.
        if (r.SavedFile is not null)
            return "   ·   " + Loc.F("printer.savedFile", System.IO.Path.GetFileName(r.SavedFile));
        // A ticket with no drawer is still a sale; say so instead of going quiet.
        return r.Detail == "noDrawer" ? "   ·   " + Loc.T("err.drawer.noPrinter") : "";
    }

[RelayCommand]
    private async Task ReprintLastAsync()
    {
        try
        {
            // With no previous sale the bar just says so; it is not treated as an error.
            var id = await _sales.LastSaleIdAsync();
            if (id is null)
            {
                Show(BarState.Idle, Loc.T("pay.noLastSale"), "", "");
                return;
            }
            var receipt = await _sales.ReceiptAsync(id.Value);
            var print = await PrintAsync(
                ReceiptLayout.Receipt(receipt, _store, await HardwareAsync(), _currency),
                receipt.Number + "-copy", kickDrawer: false);
            // Audited after the print attempt whatever its result, so a failed reprint is still
            // recorded.
            await _audit.WriteAsync("receipt.reprinted", "Sale", receipt.Number, null);
            // The leading separator from PrintAsync is trimmed because nothing comes before it in
            // this detail line.
            Show(BarState.Ok, Loc.F("pay.reprinted", receipt.Number),
                print.Trim(' ', '·'), M(receipt.Total));
        }
        catch (Exception e) { App.WriteLog(e); FailKey("err.unexpected"); }
    }

    /// <summary>The manual drawer kick, behind the drawer permission.</summary>
    [RelayCommand]
    private Task OpenDrawerAsync() => WithPermissionAsync(
        "drawer.open", Loc.T("pay.drawerAction"),
        async approver =>
        {
            // Nothing is audited unless the kick succeeds.
            var r = await _printer.KickDrawerAsync();
            if (!r.Ok) { Fail(Loc.T(r.ErrorKey), r.Detail ?? ""); return; }
            // The approver may be null; the audit then carries no user id and the bar omits the
            // approval line.
            await _hardware.AuditDrawerAsync("no sale", approver?.UserId);
            Show(BarState.Ok, Loc.T("pay.drawerOpened"),
                approver is null ? "" : Loc.F("pos.approvedBy", approver.FullName), "");
        });
}
