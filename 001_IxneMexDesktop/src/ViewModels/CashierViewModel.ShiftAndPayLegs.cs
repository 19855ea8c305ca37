/*
 * Drives the cashier's shift lifecycle and split payment for the current sale. LoadShiftAsync
 * reads the open shift into _shift and either prompts to open one or blocks the screen when the
 * shift belongs to another user. Closing runs in two steps: OpenCloseShiftAsync builds the summary
 * panel, then CloseShiftAsync records the counted cash, prints the report and reloads. Payment
 * starts at OpenPay, which is gated by ShiftReady. Each cash or card leg goes through AddPayment
 * into Payments, and RefreshPay recomputes the due, paid, remaining and change figures and the
 * suggested cash amounts from Payments and the cart total.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Catalog;
using IxneMex.Application.Inventory;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Application.Sales;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Desktop.Printing;
using IxneMex.Domain.Common;
using IxneMex.Domain.Sales;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class CashierViewModel : ObservableObject
{
    /// <summary>
    /// The last loaded shift, or null when none is open. Both the close commands and ShiftReady
    /// decide from it.
    /// </summary>
    private ShiftRow? _shift;
    /// <summary>
    /// Set when the loaded shift belongs to another user. OpenShiftAsync does nothing while it is
    /// set, and CloseOtherShiftAsync clears it.
    /// </summary>
    [ObservableProperty] private bool _shiftBlocked;
    [ObservableProperty] private bool _canCloseOtherShift;

    // ── Pay: any number of cash / card legs until the bill is settled
    [ObservableProperty] private bool _payComplete;
    [ObservableProperty] private string? _payError;
    /// <summary>
    /// A non-null value means a card leg is waiting for the cashier to confirm it. ConfirmCard
    /// reads it and then resets it.
    /// </summary>
    [ObservableProperty] private PaymentMethod? _cardMethod;
    /// <summary>
    /// The amount fixed by StartCard. It is added to Payments only when ConfirmCard runs.
    /// </summary>
    private decimal _cardAmount;
    [ObservableProperty] private string? _customerError;
    [ObservableProperty] private string? _closeError;

    // ── Catalog / search / hold / quick keys ───────────────────────────
    private PosItem? _pendingItem;
    private LookupResult? _pendingHit;
    private decimal? _pendingQty;
    private bool _pendingSerial;
    private Func<Approver, Task>? _afterApproval;
    private DateTime _clearArmedUntil;
    [ObservableProperty] private CartLineItem? _selectedLine;
    [ObservableProperty] private decimal? _multiplier;
    [ObservableProperty] private BarState _barState;
    [ObservableProperty] private bool _hasSavings;
    [ObservableProperty] private bool _hasTax;
    [ObservableProperty] private CashierPanel _panel;
    [ObservableProperty] private string? _approvalError;
    [ObservableProperty] private bool _showShareholder;

    // ── Connectivity / offline sales ───────────────────────────────────
    [ObservableProperty] private bool _isReady;
    [ObservableProperty] private bool _isOffline;

    // ── Exchange credit: a refund owed to the customer. While it's pending,
    // the shift can't be closed — Close Shift says so and shows the credit.
    private ReturnService _returns;
    private AuthRulesService _rulesService;
    /// <summary>
    /// While this is non-null, OpenCloseShiftAsync refuses to close the shift and shows the credit
    /// instead.
    /// </summary>
    private ExchangeCredit? _credit;
    [ObservableProperty] private ReturnableSale? _returnSale;
    [ObservableProperty] private string? _returnError;
    [ObservableProperty] private ApprovalMode _approvalMode;
    [ObservableProperty] private bool _cardRead;
    private bool _anyCard;

    public bool CanOpenDrawer { get; }

    public event EventHandler? FocusCustomer;
    public event EventHandler? FocusCounted;

    /// <summary>
    /// There are three outcomes: no shift, where the open-shift panel and prompt are shown; another
    /// user's shift, where the screen is blocked; or the session user's own shift, where only
    /// ShiftText is updated.
    /// </summary>
    private async Task LoadShiftAsync()
    {
        _shift = await _shifts.CurrentAsync();
        if (_shift == null)
        {
            ShiftText = Loc.T("shift.none");
            ShiftBlocked = false;
            ShiftMessage = Loc.T("shift.openHint");
            OpenPanel(CashierPanel.OpenShift, Loc.T("shift.openTitle"));
            Show(BarState.Prompt, Loc.T("shift.openTitle"), Loc.T("shift.openHint"), "");
            return;
        }
        ShiftText = Loc.F("shift.label", _shift.Id, _shift.UserName);
        if (_shift.UserId != _session.User?.Id)
        {
            ShiftBlocked = true;
            // Closing someone else's shift needs the shift.manage permission. This flag is only
            // set on the blocked path.
            CanCloseOtherShift = _session.Has("shift.manage");
            ShiftMessage = Loc.F("shift.otherUser", _shift.UserName);
            OpenPanel(CashierPanel.OpenShift, Loc.T("shift.blockedTitle"));
            Show(BarState.Error, Loc.T("shift.blockedTitle"), ShiftMessage, "");
        }
    }

    private void OpenPanel(CashierPanel panel, string title)
    {
        Panel = panel;
        PanelTitle = title;
    }

    /// <summary>
    /// Returns true only when the loaded shift belongs to the session user. Otherwise it starts a
    /// reload without waiting, so the screen switches to the open or blocked prompt, and returns
    /// false so the caller stops.
    /// </summary>
    private bool ShiftReady()
    {
        if (_shift != null && _shift.UserId == _session.User?.Id) return true;
        _ = LoadShiftAsync();
        return false;
    }

    [RelayCommand] private async Task OpenShiftAsync()
    {
        if (ShiftBlocked) return;
        // An empty entry opens the shift with a zero float. A typed value such as 150 becomes the
        // opening cash.
        decimal opening = 0;
        if (_buffer.Text.Length > 0 && !Num.TryParse(_buffer.Text, out opening))
        {
            Fail(Loc.T("err.number"));
            return;
        }
        // This runs before the service call, so the entry is cleared even when opening fails.
        ClearEntry();
        try
        {
            var opened = await _shifts.OpenAsync(opening);
            if (!opened.Ok)
            {
                FailKey(opened.ErrorKey!);
                // Reloading after a refused open shows whatever shift now exists, for example one
                // opened by another user.
                await LoadShiftAsync();
                return;
            }
            _shift = opened.Value;
            ShiftText = Loc.F("shift.label", _shift.Id, _shift.UserName);
            Panel = CashierPanel.None;
            Show(BarState.Ok, Loc.F("shift.openedOk", _shift.Id), Loc.F("shift.float", M(opening)), "");
        }
        catch (Exception ex) { App.WriteLog(ex); FailKey("err.unexpected"); }
    }

    [RelayCommand] private async Task OpenCloseShiftAsync()
    {
        // The guards run in this order: pending credit, then no shift, then a non-empty cart, then
        // unsent offline sales. Only when all of them pass is the summary fetched.
        if (_credit != null) { Fail(Loc.T("ret.creditPending"), CreditText); return; }
        if (_shift == null) { await LoadShiftAsync(); return; }  // nothing open — this opens it
        if (!_cart.IsEmpty)
        {
            Fail(Loc.T("shift.closeNeedsEmpty"), Loc.T("pos.recallNeedsEmptyHint"));
            return;
        }
        if (OutboxCount > 0) await SyncOutboxAsync();         // try first
        // The count is checked again after the sync attempt, so only sales that are still unsent
        // block the close.
        if (OutboxCount > 0)
        {
            Fail(Loc.F("off.closeBlocked", OutboxCount), Loc.T("off.closeBlockedHint"));
            return;
        }
        try
        {
            var summary = await _shifts.SummaryAsync(_shift.Id);
            // A null summary returns without any message or panel change.
            if (summary == null) return;
            ShiftLines.Clear();
            ShiftLines.Add(new ShiftLine(Loc.T("shift.salesCount"), summary.SalesCount.ToString(), false));
            ShiftLines.Add(new ShiftLine(Loc.T("shift.salesTotal"), M(summary.SalesTotal), false));
            foreach (var m in summary.ByMethod)
                ShiftLines.Add(new ShiftLine($"   {Loc.T($"pay.method.{m.Method}")} ({m.Count})", M(m.Amount), true));
            ShiftLines.Add(new ShiftLine(Loc.T("shift.openingCash"), M(summary.Shift.OpeningCash), false));
            ShiftLines.Add(new ShiftLine(Loc.T("shift.cashSales"), M(summary.CashSales), false));
            if (summary.ReturnsCount > 0)
            {
                // Refunds are shown with a leading minus sign, and they are only listed when the
                // shift has any returns.
                ShiftLines.Add(new ShiftLine(Loc.F("shift.refunds", summary.ReturnsCount), "−" + M(summary.Refunds), false));
                ShiftLines.Add(new ShiftLine(Loc.T("shift.cashRefunds"), "−" + M(summary.CashRefunds), false));
            }
            ExpectedCashText = M(summary.ExpectedCash);
            CountedCash = "";
            CloseError = null;
            OpenPanel(CashierPanel.CloseShift, Loc.F("shift.closeTitle", summary.Shift.Id));
            FocusCounted?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex) { App.WriteLog(ex); FailKey("err.unexpected"); }
    }

    [RelayCommand] private async Task CloseShiftAsync()
    {
        if (_shift == null) return;
        // Counted cash must parse. Unlike the opening float, an empty entry is not taken as zero
        // here.
        if (!Num.TryParse(CountedCash, out var counted))
        {
            CloseError = Loc.T("shift.typeCounted");
            return;
        }
        try
        {
            var closed = await _shifts.CloseAsync(_shift.Id, counted, null);
            if (!closed.Ok) { CloseError = Loc.T(closed.ErrorKey!); return; }
            var summary = closed.Value;
            // Printing happens before _shift is cleared. Its result text is appended to the bar
            // message.
            var printed = await PrintAsync(ReceiptLayout.ShiftReport(summary, _store,
                await HardwareAsync(), _currency), $"shift-{summary.Shift.Id}");
            _shift = null;
            // Any non-zero difference shows a warning. A null Difference also fails the == 0 test,
            // so it warns while displaying 0. Only positive differences get a "+" prefix here.
            Show(summary.Difference == 0 ? BarState.Ok : BarState.Warn,
                Loc.F("shift.closedOk", summary.Shift.Id),
                Loc.F("shift.diffText", (summary.Difference > 0 ? "+" : "") + M(summary.Difference ?? 0)) + printed,
                M(counted));
            Panel = CashierPanel.None;
            // The reload finds whatever shift is now current, so after a successful close the
            // screen returns to the open-shift prompt.
            await LoadShiftAsync();
        }
        catch (Exception ex) { App.WriteLog(ex); CloseError = Loc.F("err.unexpected", ex.Message); }
    }

    [RelayCommand] private async Task CloseOtherShiftAsync()
    {
        if (_shift == null || !CanCloseOtherShift) return;
        // This lifts the block and runs the normal close flow against the other user's shift,
        // which is still in _shift.
        ShiftBlocked = false;
        await OpenCloseShiftAsync();
    }

    /// <summary>
    /// Once any payment leg is recorded this shows an error and returns true, so a caller can
    /// refuse to change the sale.
    /// </summary>
    private bool PaymentsLocked()
    {
        if (Payments.Count == 0) return false;
        Fail(Loc.T("pay.locked"), Loc.T("pay.lockedHint"));
        return true;
    }

    private decimal PaidTotal => Payments.Sum(p => p.Amount);

    /// <summary>
    /// The result is clamped at zero. For example, a total of 18 with 20 paid gives 0 remaining,
    /// and RefreshPay shows a change of 2.
    /// </summary>
    private decimal Remaining => Math.Max(0, _cart.Totals.Total - PaidTotal);

    [RelayCommand]
    private void OpenPay()
    {
        if (_cart.IsEmpty) { Fail(Loc.T("pos.noLine")); return; }
        if (!ShiftReady()) return;

        PayError = null;
        CardMethod = null;
        // This runs before RefreshPay, so anything it changes appears in the figures shown.
        ApplyCredit();
        RefreshPay();
        OpenPanel(CashierPanel.Pay, Loc.T("pay.title"));
        Show(BarState.Prompt, Loc.T("pay.title"), Loc.T("pay.hint"), Total);
    }

    private void RefreshPay()
    {
        var due = _cart.Totals.Total;
        PayDue = M(due);
        PayPaid = M(PaidTotal);
        PayRemaining = M(Remaining);
        PayChange = M(Math.Max(0, PaidTotal - due));
        // The due > 0 test means a zero total never counts as complete.
        PayComplete = PaidTotal >= due && due > 0;
        CashChoices.Clear();
        var left = Remaining;
        if (left > 0)
        {
            // Worked example: with 17.30 left in a non-KWD currency, the choices are exact 17.30,
            // then 18 from rounding up, then 20, 50 and 100. In KWD with 0.35 left, the choices
            // are exact, then 1, then 0.5, 5 and 10.
            CashChoices.Add(new CashChoice(left, Loc.F("pay.exact", M(left))));
            var steps = _currency.Code == Currencies.KWD.Code
                ? new[] { 0.5m, 1m, 5m, 10m, 20m }
                : new[] { 5m, 10m, 20m, 50m, 100m, 200m, 500m };
            var roundUp = Math.Ceiling(left);
            if (roundUp > left) CashChoices.Add(new CashChoice(roundUp, M(roundUp)));
            // The rounded-up value is excluded here so it is never listed twice. At most three
            // larger notes are added.
            foreach (var n in steps.Where(n => n > left && n != roundUp).Take(3))
                CashChoices.Add(new CashChoice(n, M(n)));
        }
    }

    private void AddPayment(PaymentMethod method, decimal amount, string? reference)
    {
        // A blank reference becomes null and the label gets no suffix. Otherwise the trimmed
        // reference is stored and shown after "#".
        var refText = string.IsNullOrWhiteSpace(reference) ? "" : $"  #{reference.Trim()}";
        Payments.Add(new PaymentItem(method, amount, string.IsNullOrWhiteSpace(reference) ? null : reference.Trim(),
            $"{Loc.T($"pay.method.{method}")}{refText}", M(amount)));
        RefreshPay();
        // The bar only changes when the bill is settled. It shows the change due if the cashier
        // overpaid, or the finish hint otherwise.
        if (PayComplete)
            Show(BarState.Ok, Loc.T("pay.readyToFinish"), PaidTotal > _cart.Totals.Total
                ? Loc.F("pay.changeDue", PayChange) : Loc.T("pay.finishHint"), PayChange);
    }

    [RelayCommand]
    private void PayCash(CashChoice? choice)
    {
        PayError = null;
        decimal amount;
        // The amount comes from the chosen button first, then from typed entry, and if there is
        // neither, from exactly the remaining amount.
        if (choice is not null) amount = choice.Amount;
        else if (_buffer.Text.Length > 0)
        {
            if (!Num.TryParse(_buffer.Text, out amount) || amount <= 0)
            {
                PayError = Loc.T("err.number");
                return;
            }
        }
        else amount = Remaining;

        ClearEntry();
        // The entry has already been cleared, so a rejected payment discards what was typed.
        if (Remaining <= 0) { PayError = Loc.T("err.pay.notNeeded"); return; }
        // The cap is the larger of 20 times the total or 1000. For example, a total of 30 caps at
        // 1000 and a total of 80 caps at 1600.
        if (amount > System.Math.Max(_cart.Totals.Total * 20, 1000))
        {
            PayError = Loc.T("err.pay.tooLarge");
            return;
        }
        AddPayment(PaymentMethod.Cash, amount, null);
    }

    [RelayCommand]
    private void StartCard(string method)
    {
        PayError = null;
        // Enum.Parse throws if the command parameter names no PaymentMethod member.
        var card = Enum.Parse<PaymentMethod>(method);
        var amount = Remaining;
        // Without typed entry, the card charge defaults to the remaining amount.
        if (_buffer.Text.Length > 0 && (!Num.TryParse(_buffer.Text, out amount) || amount <= 0))
        {
            PayError = Loc.T("err.number");
            return;
        }
        ClearEntry();
        if (Remaining <= 0) { PayError = Loc.T("err.pay.notNeeded"); return; }
        // Unlike cash, a card leg cannot exceed the remaining amount, so card payments never
        // produce change.
        if (amount > Remaining) { PayError = Loc.T("err.pay.cardTooMuch"); return; }
        // StartCard only stages the charge and prompts the cashier. No payment is recorded until
        // ConfirmCard runs.
        _cardAmount = amount;
        CardAmountText = M(amount);
        CardRef = "";
        CardMethod = card;
        Show(BarState.Prompt, Loc.F("pay.chargeOn", M(amount), Loc.T($"pay.method.{card}")),
            Loc.T("pay.chargeHint"), M(amount));
    }

    [RelayCommand]
    private void ConfirmCard()
    {
        // Does nothing when no card leg is pending, for example on a repeated confirm.
        if (CardMethod is not { } card) return;
        // Cash taken while the card waited may have settled the bill; the charge stays pending to
        // be declined, as a card leg never gives change.
        if (_cardAmount > Remaining) { PayError = Loc.T("err.pay.cardTooMuch"); return; }
        AddPayment(card, _cardAmount, CardRef);
        // Clearing this ends the pending state, so a second confirm cannot add the same leg twice.
        CardMethod = null;
    }
}
