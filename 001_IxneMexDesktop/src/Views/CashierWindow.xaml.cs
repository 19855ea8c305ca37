/*
 * Runs the keyboard-driven cashier screen and forwards keys, typed characters, timers and a
 * contactless card reader to the CashierViewModel. The view model raises focus events, and each
 * handler queues a focus move onto the named control. When no text box has focus, OnKeyDown and
 * OnTextInput turn keystrokes into view-model actions. Inside a text box, only Enter is routed,
 * and which action runs depends on the box. The card wait is held in _cardWait and is cancelled
 * whenever the approval panel closes, the mode changes to password, or the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using IxneMex.Desktop.ViewModels;

namespace IxneMex.Desktop.Views;

public partial class CashierWindow : Window
{
    private readonly CashierViewModel _vm;
    /// <summary>
    /// Calls vm.Tick every 15 seconds, and once at construction, so the screen starts current.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Reloads the catalog every 60 seconds, but only while the sale panel is showing.
    /// </summary>
    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Calls SyncOutboxAsync every 20 seconds for as long as the window is open.
    /// </summary>
    private readonly DispatcherTimer _outboxTimer = new() { Interval = TimeSpan.FromSeconds(20) };
    /// <summary>
    /// Cancels the running card wait; it is null when no wait is active.
    /// </summary>
    private CancellationTokenSource? _cardWait;

    public CashierWindow(CashierViewModel vm)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        vm.Tick();
        _clock.Tick += (_, _) => vm.Tick();
        _refresh.Tick += async (_, _) => { if (vm.Panel == CashierPanel.None) await vm.RefreshCatalogAsync(); };
        _outboxTimer.Tick += async (_, _) => await vm.SyncOutboxAsync();
        _outboxTimer.Start();
        _clock.Start();
        _refresh.Start();
        vm.CloseRequested += (_, _) => Close();
        // Input priority runs after Loaded, Render and DataBind work, so focus lands on a panel
        // that has just been made visible.
        vm.FocusSearch += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            SearchBox.Focus();
            // Putting the caret at the end means new typing extends the text already there instead
            // of inserting into it.
            SearchBox.CaretIndex = SearchBox.Text.Length;
        }, DispatcherPriority.Input);
        vm.FocusCustomer += (_, _) => Dispatcher.BeginInvoke(() => CustomerSearchBox.Focus(), DispatcherPriority.Input);
        vm.FocusCounted += (_, _) => Dispatcher.BeginInvoke(() => CountedBox.Focus(), DispatcherPriority.Input);
        vm.FocusApproval += (_, _) => Dispatcher.BeginInvoke(FocusApprovalPanel, DispatcherPriority.Input);
        vm.FocusPin += (_, _) => Dispatcher.BeginInvoke(() => ApprovalPinBox.Focus(), DispatcherPriority.Input);
        vm.FocusReturnNumber += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            ReturnNumberBox.Focus();
            // Selecting all lets the next number typed replace the previous one.
            ReturnNumberBox.SelectAll();
        }, DispatcherPriority.Input);
        vm.PropertyChanged += (_, e) =>
        {
            // Returning focus to the window sends keys to OnKeyDown and OnTextInput instead of to
            // a leftover text box.
            if (e.PropertyName == nameof(CashierViewModel.Panel) && vm.Panel == CashierPanel.None)
                Keyboard.Focus(this);
            // Leaving the approval panel ends any pending card wait.
            if (e.PropertyName == nameof(CashierViewModel.Panel) && vm.Panel != CashierPanel.Approval)
                StopCardReader();
            // Switching between password and card while approving resets the boxes and restarts or
            // stops the reader.
            if (e.PropertyName == nameof(CashierViewModel.ApprovalMode) && vm.Panel == CashierPanel.Approval)
                FocusApprovalPanel();
        };
        Loaded += (_, _) => Keyboard.Focus(this);
        // With items on the invoice, the close is cancelled and ExitCommand decides what happens
        // next.
        Closing += (_, e) => { if (vm.HasItems) { e.Cancel = true; vm.ExitCommand.Execute(null); } };
        // Stops the timers and the reader so nothing fires into a closed window.
        Closed += (_, _) => { _clock.Stop(); _refresh.Stop(); _outboxTimer.Stop(); StopCardReader(); };
    }

    private void FocusApprovalPanel()
    {
        // Both secret boxes are cleared on every entry, so an earlier attempt is never
        // resubmitted.
        ApprovalPasswordBox.Clear();
        ApprovalPinBox.Clear();
        if (_vm.ApprovalMode == ApprovalMode.Password)
        {
            StopCardReader();
            ApprovalUserBox.Focus();
            return;
        }

        // Outside password mode, the window keeps focus and listens for a card.
        Keyboard.Focus(this);
        _ = WaitForCardAsync();
    }

    private async Task WaitForCardAsync()
    {
        // Cancels any earlier loop first, so only one wait runs at a time.
        StopCardReader();
        if (!OperatingSystem.IsWindows()) return;
        // The local cts lets this loop still see its own cancellation after a later call has
        // replaced _cardWait.
        var cts = _cardWait = new CancellationTokenSource();
        try
        {
            if (IxneMex.Hardware.PcscCardReader.Readers().Count == 0) return;
            // The loop ends as soon as approval closes, the mode leaves Card, or a card has
            // already been read.
            while (!cts.IsCancellationRequested && _vm.Panel == CashierPanel.Approval
                && _vm.ApprovalMode == ApprovalMode.Card && !_vm.CardRead)
            {
                var uid = await IxneMex.Hardware.PcscCardReader.WaitForUidAsync(TimeSpan.FromSeconds(20), cts.Token);
                if (cts.IsCancellationRequested) return;
                // A null uid comes back when 20 seconds pass without a card; the wait retries
                // unless every reader has gone.
                if (uid is null)
                {
                    if (IxneMex.Hardware.PcscCardReader.Readers().Count == 0) return;
                    continue;
                }
                _vm.CardPresented(uid);
                return;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { App.WriteLog(ex); }
    }

    private void StopCardReader()
    {
        _cardWait?.Cancel();
        _cardWait = null;
    }

    /// <summary>
    /// PasswordBox.Password cannot be bound, so each change is copied into the view model by hand.
    /// </summary>
    private void ApprovalPin_Changed(object sender, RoutedEventArgs e) => _vm.ApprovalPin = ApprovalPinBox.Password;

    private static bool InTextBox(object source) =>
        source is TextBox || source is PasswordBox;

    /// <summary>
    /// Outside text boxes, printable characters go to TypeChar; control characters such as the
    /// carriage return from Enter are dropped, because OnKeyDown handles those keys.
    /// </summary>
    private void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        if (InTextBox(e.OriginalSource)) return;
        foreach (var ch in e.Text)
            if (!char.IsControl(ch))
                _vm.TypeChar(ch);
        e.Handled = true;
    }

    /// <summary>
    /// Function keys and Escape act wherever focus is; the other keys are handled only outside text
    /// boxes.
    /// </summary>
    private async void OnKeyDown(object sender, KeyEventArgs e)
    {
        // Alt combinations and F10 arrive as Key.System, so the real key is read from SystemKey;
        // without this, F10 would never reach its case.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);

        switch (key)
        {
            case Key.F2:
                e.Handled = true;
                _vm.SetQtyCommand.Execute(null);
                return;
            case Key.F3:
                e.Handled = true;
                _vm.OpenSearchCommand.Execute(null);
                return;
            case Key.F4:
                e.Handled = true;
                _vm.OpenQuickCommand.Execute(null);
                return;
            case Key.F5:
                e.Handled = true;
                await _vm.OpenCustomerCommand.ExecuteAsync(null);
                return;
            case Key.F10:
                e.Handled = true;
                _vm.OpenPayCommand.Execute(null);
                return;
            case Key.F11:
                e.Handled = true;
                await _vm.OpenReturnCommand.ExecuteAsync(null);
                return;
            // Outside the pay panel, F12 matches no case below and does nothing.
            case Key.F12 when _vm.Panel == CashierPanel.Pay:
                e.Handled = true;
                _vm.PayCashCommand.Execute(_vm.CashChoices.FirstOrDefault());
                return;
            case Key.F6:
                e.Handled = true;
                await _vm.HoldCommand.ExecuteAsync(null);
                return;
            case Key.F7:
                e.Handled = true;
                await _vm.OpenHeldCommand.ExecuteAsync(null);
                return;
            case Key.F8:
                e.Handled = true;
                // Shift+F8 gives a percentage discount, and plain F8 gives a fixed amount.
                await _vm.DiscountCommand.ExecuteAsync(shift ? "%" : "amount");
                return;
            case Key.F9:
                e.Handled = true;
                await _vm.SetPriceCommand.ExecuteAsync(null);
                return;
            case Key.Escape:
                e.Handled = true;
                _vm.Escape();
                return;
        }

        if (InTextBox(e.OriginalSource))
        {
            if (key == Key.Enter)
            {
                // Enter in the search box adds the first search result.
                if (ReferenceEquals(e.OriginalSource, SearchBox))
                {
                    e.Handled = true;
                    await _vm.PickFirstAsync();
                }
                else if (ReferenceEquals(e.OriginalSource, ApprovalUserBox))
                {
                    e.Handled = true;
                    ApprovalPasswordBox.Focus();
                }
                else if (ReferenceEquals(e.OriginalSource, ApprovalPasswordBox) ||
                         ReferenceEquals(e.OriginalSource, ApprovalPinBox))
                {
                    e.Handled = true;
                    await _vm.ApproveCommand.ExecuteAsync(null);
                }
                else if (ReferenceEquals(e.OriginalSource, ReturnNumberBox))
                {
                    e.Handled = true;
                    await _vm.FindReturnSaleCommand.ExecuteAsync(null);
                }
                else if (ReferenceEquals(e.OriginalSource, ShareholderBox))
                {
                    e.Handled = true;
                    // Enter in the shareholder box only hands focus back to the window.
                    Keyboard.Focus(this);
                }
                else if (ReferenceEquals(e.OriginalSource, CustomerSearchBox))
                {
                    e.Handled = true;
                    _vm.PickCustomerCommand.Execute(_vm.CustomerResults.FirstOrDefault());
                }
                else if (ReferenceEquals(e.OriginalSource, NewCustomerNameBox))
                {
                    e.Handled = true;
                    NewCustomerPhoneBox.Focus();
                }
                else if (ReferenceEquals(e.OriginalSource, NewCustomerPhoneBox))
                {
                    e.Handled = true;
                    await _vm.AddCustomerCommand.ExecuteAsync(null);
                }
                else if (ReferenceEquals(e.OriginalSource, CountedBox))
                {
                    e.Handled = true;
                    await _vm.CloseShiftCommand.ExecuteAsync(null);
                }
                else if (ReferenceEquals(e.OriginalSource, CardRefBox))
                {
                    e.Handled = true;
                    _vm.ConfirmCardCommand.Execute(null);
                    // Focus goes back to the window after card confirmation, so keys flow to the
                    // sale again.
                    Keyboard.Focus(this);
                }
            }
            // All other keys in text boxes are left for the box to process.
            return;
        }

        switch (key)
        {
            case Key.Enter:
                e.Handled = true;
                await _vm.EnterAsync();
                break;
            case Key.Back:
                e.Handled = true;
                _vm.Backspace();
                break;
            case Key.Up:
                e.Handled = true;
                _vm.MoveSelection(-1);
                break;
            case Key.Down:
                e.Handled = true;
                _vm.MoveSelection(1);
                break;
            // The numpad plus and minus keys change the quantity by one step instead of typing a
            // sign.
            case Key.Add:
                e.Handled = true;
                _vm.Step("1");
                break;
            case Key.Subtract:
                e.Handled = true;
                _vm.Step("-1");
                break;
            case Key.Delete:
                // Ctrl+Delete clears the whole invoice, while plain Delete removes one line.
                if (ctrl)
                {
                    e.Handled = true;
                    await _vm.ClearInvoiceCommand.ExecuteAsync(null);
                }
                else
                {
                    e.Handled = true;
                    await _vm.RemoveLineCommand.ExecuteAsync(null);
                }
                break;
            case Key.Multiply:
                e.Handled = true;
                _vm.TypeChar('*');
                break;
        }
    }

    private void Lines_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Keeps the line that MoveSelection selected visible in the list.
        if (LinesList.SelectedItem is not null) LinesList.ScrollIntoView(LinesList.SelectedItem);
    }

    private void ApprovalPassword_Changed(object sender, RoutedEventArgs e) =>
        _vm.ApprovalPassword = ApprovalPasswordBox.Password;
}
