/*
 * Drives the cashier screen's offline outbox sync, the return, void and exchange flow, the
 * exchange credit it leaves behind, and the switch between card and password manager approval.
 * UseReturns must run before any return command, because it supplies the return and rules services
 * those commands use. A return moves through these steps: OpenReturnAsync opens the panel,
 * FindReturnSaleAsync loads the sale, quantity edits recompute the total, and DoReturnAsync
 * validates the input and creates the return inside WithPermissionAsync. An exchange stores its
 * credit in _credit. ApplyCredit then spends that credit as a payment, or RefundCreditAsync pays
 * it back in cash.
 */
using System.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Catalog;
using IxneMex.Application.Common;
using IxneMex.Desktop.Localization;
using IxneMex.Application.Platform;
using IxneMex.Domain.Catalog;
using IxneMex.Application.Backup;
using IxneMex.Application.Security;
using IxneMex.Application.Sales;
using IxneMex.Domain.Common;
using IxneMex.Domain.Sales;
using IxneMex.Hardware;
using IxneMex.Infrastructure.Data;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class CashierViewModel : ObservableObject
{
    // Connection gone mid-sync: nothing is lost (the outbox still has it), but
    // the banner flips to OFFLINE so the cashier knows what happened.
    public async Task SyncOutboxAsync()
    {
        // Nothing to do until both outbox services are set. With an empty outbox while already
        // online, there is nothing to send or recheck.
        if (_outbox == null || _outboxSync == null) return;
        if (_outbox.Count == 0 && !IsOffline) return;
        try
        {
            if (_outbox.Count > 0)
            {
                // Passes the same connection-failure test that the catch below uses, and gets back
                // how many queued sales were sent.
                var sent = await _outboxSync.SyncAsync(ConnectionFailures.IsConnectionFailure);
                // A quiet line only when nothing else is on screen.
                if (sent > 0 && Panel == CashierPanel.None && _cart.IsEmpty)
                {
                    Show(BarState.Ok, Loc.F("off.sent", sent),
                        "", "");
                }
            }
            // The online state is only rechecked once the outbox is empty. If 3 are queued and 3
            // are sent, CurrentAsync probes the server: a connection failure lands in the catch
            // and sets IsOffline, otherwise IsOffline is cleared. If 1 is still queued, IsOffline
            // keeps its old value.
            if (_outbox.Count == 0)
            {
                await _shifts.CurrentAsync();
                IsOffline = false;
            }
        }
        catch (Exception ex) when (ConnectionFailures.IsConnectionFailure(ex)) { IsOffline = true; }
        catch (Exception ex) { App.WriteLog(ex); }
        // Runs after success and after either caught failure, so the banner text always follows
        // IsOffline.
        UpdateOfflineText();
    }

    // Card when any manager card is enrolled, otherwise the password.
    private ApprovalMode DefaultApprovalMode => _anyCard
        ? ApprovalMode.Card : ApprovalMode.Password;

    // Return flow ─────────────────────────────────────────────────────────

    // Raised for the shell to move focus.
    public event EventHandler? FocusReturnNumber;
    public event EventHandler? FocusPin;

    public void UseReturns(ReturnService returns, AuthRulesService rules)
    {
        _returns = returns;
        _rulesService = rules;
        // Fire-and-forget: a failed load is only logged and the earlier rule values stay in use.
        _ = SafeRulesAsync();
    }

    private async Task SafeRulesAsync()
    {
        try
        {
            // If GetAsync throws, AnyCardAsync never runs, so _anyCard keeps its old value too.
            _rules = await _rulesService.GetAsync();
            _anyCard = await _approvals.AnyCardAsync();
        }
        catch (Exception ex) { App.WriteLog(ex); }
    }

    // Lacks the right AND the rule says a second person is needed → a cashier
    // asks; a manager with the right just does it.
    private bool NeedsApproval(string permission)
        => !_session.Has(permission) && _rules.Requires(permission);

    [RelayCommand]
    private async Task OpenReturnAsync()
    {
        if (!ShiftReady()) return;
        // A return while a sale is mid-keying would abandon it. Make them park
        // it first — that's what recall is for.
        if (!_cart.IsEmpty || Payments.Count > 0)
        {
            Fail(Loc.T("ret.needsEmpty"), Loc.T("pos.recallNeedsEmptyHint"));
            return;
        }
        // A credit from another return has to be taken or cancelled first.
        if (_credit != null)
        {
            Fail(Loc.T("ret.creditPending"), CreditText);
            return;
        }
        // Reloads the rules on every open, so approval needs and card availability are current for
        // this return.
        await SafeRulesAsync();
        ReturnSale = null;
        ReturnLines.Clear();
        // Takes whatever was keyed into the entry buffer before it is cleared, so a sale number
        // typed first carries into the return panel.
        ReturnNumber = _buffer.Text;
        ClearEntry();
        ReturnReason = "";
        ReturnError = null;
        ReturnTotal = M(0m);
        OpenPanel(CashierPanel.Return, Loc.T("ret.title"));
        Show(BarState.Prompt, Loc.T("ret.title"), Loc.T("ret.hint"), "");
        FocusReturnNumber?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private async Task FindReturnSaleAsync()
    {
        ReturnError = null;
        // The sale shown before is dropped first, so a number that isn't found leaves nothing to
        // return or void.
        ReturnSale = null;
        ReturnLines.Clear();
        ReturnTitle = "";
        ReturnTotal = M(0m);
        try
        {
            var sale = await _returns.FindSaleAsync(ReturnNumber);
            if (sale == null)
            {
                // Only the message uses the trimmed number; FindSaleAsync receives the text as
                // typed.
                ReturnError = Loc.F("ret.notFound", ReturnNumber.Trim());
                SystemSounds.Hand.Play();
                return;
            }
            ReturnSale = sale;
            ReturnTitle = $"{sale.Number}  ·  {Desktop.Controls.Format.Local(sale.AtUtc)}  ·  {sale.CashierName}"
                + (sale.CustomerName != null ? $"  ·  {sale.CustomerName}" : "")
                + $"  ·  {M(sale.Total)}"
                + (sale.AlreadyReturned > 0 ? $"  ·  {Loc.F("ret.alreadyReturned", M(sale.AlreadyReturned))}" : "");

            ReturnLines.Clear();
            var arabic = Loc.Instance.IsArabic;
            foreach (var l in sale.Lines)
            {
                // Picks the name in the current UI language and falls back to the other language
                // when that one is empty.
                var name = arabic
                    ? (l.NameAr.Length > 0 ? l.NameAr : l.NameEn)
                    : (l.NameEn.Length > 0 ? l.NameEn : l.NameAr);
                var item = new ReturnLineItem(l, name);
                // Every loaded line recomputes the return total when its quantity changes. Lines
                // are cleared first, so old items are not shown again.
                item.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(ReturnLineItem.Qty)) UpdateReturnTotal(); };
                ReturnLines.Add(item);
            }

            RefundChoices.Clear();
            // Cash is always offered and is the default. Each other method the sale was paid with
            // is added once; Credit is never offered.
            RefundChoices.Add(new Choice("Cash", Loc.T("pay.method.Cash")));
            foreach (var m in sale.PaidWith
                .Where(m => m != PaymentMethod.Cash && m != PaymentMethod.Credit).Distinct())
                RefundChoices.Add(new Choice(m.ToString(), Loc.T($"pay.method.{m}")));
            RefundMethod = RefundChoices[0].Value;

            // A voided sale is still loaded and shown, but with an error message.
            if (sale.Status == SaleStatus.Voided)
                ReturnError = Loc.T("err.return.voided");
            UpdateReturnTotal();
        }
        catch (Exception ex)
        {
            App.WriteLog(ex);
            ReturnError = Loc.F("err.unexpected", ex.Message);
        }
    }

    [RelayCommand]
    private void ReturnAll()
    {
        // Sets each returnable line to its full remaining quantity, which fires the total update
        // once per line.
        foreach (var l in ReturnLines.Where(l => l.CanReturn))
            l.Qty = Desktop.Controls.Num.Qty(l.Line.Remaining);
    }

    private void UpdateReturnTotal()
    {
        // Each line adds min(entered, remaining) × unit refund, rounded to 3 decimals. For
        // example, entering 2 with 1.5 remaining at 4.25 gives 1.5 × 4.25 = 6.375. Text that does
        // not parse, and quantities of 0 or less, add 0.
        var total = ReturnLines.Sum(l =>
            Desktop.Controls.Num.TryParse(l.Qty, out var q) && q > 0
                ? Math.Round(Math.Min(q, l.Line.Remaining) * l.Line.UnitRefund, 3)
                : 0);
        ReturnTotal = M(total);
    }

    private List<ReturnLineRequest>? BuildReturnLines()
    {
        var lines = new List<ReturnLineRequest>();
        foreach (var item in ReturnLines)
        {
            if (string.IsNullOrWhiteSpace(item.Qty)) continue;
            // Blank and zero lines are skipped, but one negative or unparsable quantity rejects
            // the whole request. Quantities go out as entered; only the displayed total caps them
            // at Remaining.
            if (!Desktop.Controls.Num.TryParse(item.Qty, out var q) || q < 0)
            {
                ReturnError = Loc.T("err.number");
                return null;
            }
            if (q == 0) continue;
            lines.Add(new ReturnLineRequest(
                item.Line.SaleLineId, q,
                Enum.Parse<ReturnCondition>(item.Condition), item.Reason));
        }
        // Also reached when every line was blank or zero.
        if (lines.Count == 0)
        {
            ReturnError = Loc.T("err.return.nothing");
            return null;
        }
        return lines;
    }

    [RelayCommand]
    private Task DoReturnAsync(string kind)
    {
        ReturnError = null;
        if (ReturnSale == null)
        {
            ReturnError = Loc.T("ret.findFirst");
            return Task.CompletedTask;
        }
        if (string.IsNullOrWhiteSpace(ReturnReason))
        {
            ReturnError = Loc.T("err.return.reason");
            return Task.CompletedTask;
        }
        // The kind comes from the command parameter as an enum name.
        var k = Enum.Parse<IxneMex.Domain.Sales.ReturnKind>(kind);
        var lines = new List<ReturnLineRequest>();
        // A void sends no lines, so any quantities entered are not checked.
        if (k != IxneMex.Domain.Sales.ReturnKind.Void)
        {
            var parsed = BuildReturnLines();
            if (parsed == null) return Task.CompletedTask;
            lines = parsed;
        }
        // An exchange always settles as Credit, whatever refund method is selected.
        var method = k == IxneMex.Domain.Sales.ReturnKind.Exchange
            ? PaymentMethod.Credit
            : Enum.Parse<PaymentMethod>(RefundMethod);
        // The approval prompt shows the whole sale total for a void and the entered return total
        // otherwise.
        var permission = k == IxneMex.Domain.Sales.ReturnKind.Void ? "sale.void" : "return.approve";
        var sale = ReturnSale!;
        return WithPermissionAsync(permission,
            Loc.F(k == IxneMex.Domain.Sales.ReturnKind.Void ? "ret.approve.void" : "ret.approve.return",
                sale.Number, k == IxneMex.Domain.Sales.ReturnKind.Void ? M(sale.Total) : ReturnTotal, ReturnReason.Trim()),
            async approver =>
            {
                // Runs only once WithPermissionAsync lets the action through, and records the
                // approver it passes in.
                var result = await _returns.CreateAsync(new ReturnRequest(
                    sale.SaleId, k, lines, ReturnReason, method, null, approver));
                if (!result.Ok)
                {
                    // On failure the return panel is reopened with the error, so the cashier can
                    // correct the input and try again.
                    Panel = CashierPanel.Return;
                    PanelTitle = Loc.T("ret.title");
                    ReturnError = Loc.T(result.ErrorKey!);
                    SystemSounds.Hand.Play();
                    return;
                }
                var rc = result.Value!;
                Panel = CashierPanel.None;
                // The cash flag is set only for cash refunds, and the print result text is added
                // to the status hint.
                var print = await PrintAsync(
                    Desktop.Printing.ReceiptLayout.ReturnReceipt(rc, _store, await HardwareAsync(), _currency),
                    rc.Number, kickDrawer: rc.RefundMethod == PaymentMethod.Cash);
                if (k == IxneMex.Domain.Sales.ReturnKind.Exchange)
                {
                    // The credit is held until it is spent in a sale or refunded. While it is
                    // held, OpenReturnAsync refuses to start another return.
                    _credit = new ExchangeCredit(rc.Id, rc.Number, rc.Total);
                    CreditText = Loc.F("ret.creditPill", rc.Number, M(rc.Total));
                    Show(BarState.Ok, Loc.F("ret.exchangeDone", rc.Number),
                        Loc.T("ret.exchangeHint") + print, M(rc.Total));
                }
                else
                {
                    Show(BarState.Ok, k == IxneMex.Domain.Sales.ReturnKind.Void ? Loc.F("ret.voidDone", rc.Number, sale.Number) : Loc.F("ret.refundDone", rc.Number, sale.Number),
                        Loc.F("ret.payBack", M(rc.Total), Loc.T($"pay.method.{rc.RefundMethod}")) + print, "−" + M(rc.Total));
                }
            });
    }

    [RelayCommand]
    private async Task RefundCreditAsync()
    {
        if (_credit == null) return;
        // The credit can only be paid back while no sale is in progress.
        if (!_cart.IsEmpty || Payments.Count > 0)
        {
            Fail(Loc.T("ret.creditNeedsEmpty"), "");
            return;
        }
        try
        {
            var result = await _returns.RefundCreditAsync(_credit.Number, PaymentMethod.Cash);
            if (!result.Ok) { FailKey(result.ErrorKey!); return; }
            Show(BarState.Ok, Loc.F("ret.creditRefunded", _credit.Number),
                Loc.F("ret.payBack", M(_credit.Amount), Loc.T("pay.method.Cash")), "−" + M(_credit.Amount));
            // The credit is cleared only after a successful refund; on failure it stays, so the
            // refund can be tried again.
            _credit = null;
            CreditText = "";
            // The drawer is opened without waiting for it, so the status line is not held up.
            _ = _printer.KickDrawerAsync();
        }
        catch (Exception ex)
        {
            App.WriteLog(ex);
            FailKey("err.unexpected");
        }
    }

    // Use the credit as this sale's payment. One automatically (it's the whole
    // point of exchanging), but never twice into one sale.
    private void ApplyCredit()
    {
        // Adds the full credit as a Credit payment with its return number, and does nothing if a
        // Credit payment is already in the list.
        if (_credit == null || Payments.Any(p => p.Method == PaymentMethod.Credit)) return;
        Payments.Add(new PaymentItem(PaymentMethod.Credit, _credit.Amount, _credit.Number,
            Loc.F("ret.creditPay", _credit.Number), M(_credit.Amount)));
    }

    // The credit turned into a sale — only now is the return cash-neutral.
    private void CreditUsed() { _credit = null; CreditText = ""; }

    [RelayCommand]
    private void UsePassword()
    {
        ApprovalMode = ApprovalMode.Password;
        FocusApproval?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void UseCard()
    {
        // Clears any earlier card read and error, so a new card and PIN must be presented.
        ApprovalMode = ApprovalMode.Card;
        CardUid = "";
        CardRead = false;
        ApprovalError = null;
        // No auto-refocus: the card reader types into whatever field has focus.
    }

    // A card presented while the approval panel waits for one: normalize its
    // id, then move on to the PIN.
    public void CardPresented(string uid)
    {
        // A card read at any other time is ignored.
        if (Panel != CashierPanel.Approval || ApprovalMode != ApprovalMode.Card) return;

        // A null result means the id cannot be used: an error is shown and the panel keeps waiting
        // for a card.
        var normalized = ManagerCardService.Normalize(uid);
        if (normalized is null)
        {
            ApprovalError = Loc.T("err.card.uid");
            SystemSounds.Hand.Play();
            return;
        }

        // The normalized id is stored and marked as read before focus moves to the PIN field.
        CardUid = normalized;
        CardRead = true;
        ApprovalError = null;
        FocusPin?.Invoke(this, EventArgs.Empty);
    }
}
