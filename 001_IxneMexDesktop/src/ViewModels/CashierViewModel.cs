/*
 * Holds the state of the cashier screen and the commands bound to it, split across several partial
 * files that share the same cart, payment list and observable text. The constructor stores the
 * injected services and reads permissions, the cashier's name and the terminal code from the
 * session. It then starts InitAsync without awaiting it. Until InitAsync has loaded the catalogue,
 * IsReady stays false and TypeChar and EnterAsync ignore input. Every command reports back through
 * Show or Fail, which drive the one status bar.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Catalog;
using IxneMex.Application.Common;
using IxneMex.Application.Inventory;
using IxneMex.Application.Platform;
using IxneMex.Application.Sales;
using IxneMex.Application.Security;
using IxneMex.Domain.Common;
using IxneMex.Domain.Inventory;
using IxneMex.Domain.Sales;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Desktop.Printing;

namespace IxneMex.Desktop.ViewModels;

/// <summary>
/// The cashier. Everything a cashier enters lands in one text line; the line decides what it
/// is. A number glued to the front of a code is a multiplier. While an item is pending, the
/// line is its weight.
/// </summary>
public sealed partial class CashierViewModel : ObservableObject
{
    private readonly PosCatalog _catalog;
    /// <summary>
    /// One buffer for every source of input: keyboard characters, keypad presses and scans all land
    /// here with a tick stamp. Both the selling path and the payment panel read it back through
    /// Enter.
    /// </summary>
    private readonly ScanBuffer _buffer = new();
    private readonly HeldSaleService _held;
    private readonly ApprovalService _approvals;
    private readonly ISessionContext _session;
    private readonly AuditService _audit;
    private readonly InventoryService _inventory;
    private readonly ProductService _products;
    private readonly Dictionary<int, byte[]?> _images = new();
    private readonly ShiftService _shifts;
    private readonly SaleService _sales;
    private readonly CustomerService _customers;
    private readonly ReceiptPrinter _printer;
    /// <summary>
    /// Holds default settings until InitAsync replaces it, which happens only after the catalogue
    /// has loaded and Sync has run. A receipt laid out before then would use the defaults.
    /// </summary>
    private Application.Platform.StoreSettings _store = StoreSettings.Defaults;
    private readonly HardwareSettingsService _hardware;

    /// <summary>
    /// Three decimal places only until InitAsync rebuilds the cart with the store currency's
    /// decimals. EnterAsync refuses input before IsReady, so no line is added to this first cart.
    /// </summary>
    private Cart _cart = new(3);
    private CurrencyInfo _currency = Currencies.KWD;
    public ObservableCollection<CartLineItem> Lines { get; } = new();
    public ObservableCollection<ResultRow> SearchResults { get; } = new();
    public ObservableCollection<QuickTile> QuickTiles { get; } = new();
    public ObservableCollection<ResultRow> VariantChoices { get; } = new();
    public ObservableCollection<HeldItem> HeldList { get; } = new();
    public ObservableCollection<PaymentItem> Payments { get; } = new();
    public ObservableCollection<CashChoice> CashChoices { get; } = new();
    public ObservableCollection<CustomerItem> CustomerResults { get; } = new();

    [ObservableProperty] private string entry = "";
    [ObservableProperty] private string multiplierText = "";
    [ObservableProperty] private string barTitle = "";
    [ObservableProperty] private string barDetail = "";
    [ObservableProperty] private string barAmount = "";
    /// <summary>
    /// Three decimals, matching the initial cart.
    /// </summary>
    [ObservableProperty] private string total = "0.000";
    [ObservableProperty] private string subtotal = "";
    [ObservableProperty] private string discounts = "";
    [ObservableProperty] private string tax = "";
    [ObservableProperty] private string savings = "";
    [ObservableProperty] private string countText = "";
    [ObservableProperty] private string searchText = "";
    [ObservableProperty] private string panelTitle = "";
    [ObservableProperty] private string approvalUser = "";
    /// <summary>
    /// A plain property, so writing it raises no change notification and nothing is echoed back to
    /// the view.
    /// </summary>
    public string ApprovalPassword { get; set; } = "";
    private string _approvalPermission = "";
    private string _approvalAction = "";

    [ObservableProperty] private string offlineText = "";

    private AuthRules _rules = AuthRules.Defaults;

    [ObservableProperty] private string shiftText = "";
    [ObservableProperty] private string shiftMessage = "";
    [ObservableProperty] private string payDue = "";
    [ObservableProperty] private string payPaid = "";
    [ObservableProperty] private string payRemaining = "";
    [ObservableProperty] private string payChange = "";
    [ObservableProperty] private string cardAmountText = "";
    [ObservableProperty] private string cardRef = "";
    [ObservableProperty] private string customerName = "";
    [ObservableProperty] private string customerSearch = "";
    [ObservableProperty] private string newCustomerName = "";
    [ObservableProperty] private string newCustomerPhone = "";
    [ObservableProperty] private string shareholderNo = "";
    public ObservableCollection<ShiftLine> ShiftLines { get; } = new();
    [ObservableProperty] private string countedCash = "";
    [ObservableProperty] private string expectedCashText = "";
    [ObservableProperty] private string storeName = "";
    [ObservableProperty] private string cashierName = "";
    [ObservableProperty] private string terminalText = "";
    [ObservableProperty] private string clock = "";
    [ObservableProperty] private string currencySymbol = "";
    [ObservableProperty] private string catalogText = "";

    /// <summary>
    /// Fixed once from the session permission at construction; it does not follow later changes to
    /// the session.
    /// </summary>
    public bool CanHold { get; }

    public CashierViewModel(PosCatalog catalog, HeldSaleService held, ApprovalService approvals,
        ISessionContext session, AuditService audit, InventoryService inventory, ProductService products,
        SettingsService settings, ShiftService shifts, SaleService sales, CustomerService customers,
        ReceiptPrinter printer, HardwareSettingsService hardware, ReturnService returns, AuthRulesService rules)
    {
        _catalog = catalog;
        _held = held;
        _approvals = approvals;
        _session = session;
        _audit = audit;
        _inventory = inventory;
        _products = products;
        _shifts = shifts;
        _sales = sales;
        _customers = customers;
        _printer = printer;
        _hardware = hardware;
        UseReturns(returns, rules);
        UseOutbox();
        // Read from the session once, when the constructor runs.
        CanOpenDrawer = session.Has("pos.sell");
        CanHold = session.Has("pos.hold");
        CashierName = session.User?.FullName ?? "";
        TerminalText = Loc.F("shell.terminal", session.TerminalCode);
        // The constructor returns before any settings are read. InitAsync catches its own
        // exceptions, logs them and shows them on the bar, so the discarded task never faults
        // unobserved.
        _ = InitAsync(settings);
    }

    private async Task InitAsync(SettingsService settings)
    {
        try
        {
            var store = await settings.GetStoreAsync();
            // The currency must be known before the cart is rebuilt, because the cart takes its
            // decimal places from it. For example, a three-decimal currency gives a cart that
            // rounds to 0.001.
            _currency = Currencies.Get(store.Currency);
            _cart = new Cart(_currency.Decimals);
            CurrencySymbol = Loc.Instance.IsArabic ? _currency.SymbolAr : _currency.SymbolEn;
            // Each language prefers its own store name and falls back to the other when that name
            // is empty. An Arabic screen with an empty NameAr shows NameEn.
            StoreName = Loc.Instance.IsArabic
                ? (store.NameAr.Length > 0 ? store.NameAr : store.NameEn)
                : (store.NameEn.Length > 0 ? store.NameEn : store.NameAr);
            ShowShareholder = store.ShareholderField;
            await _catalog.LoadAsync();
            CatalogText = Loc.F("pos.catalogCount", _catalog.Count);
            // Set only after the catalogue load succeeds. If LoadAsync throws, IsReady stays false
            // and the screen keeps refusing input.
            IsReady = true;
            Sync();
            _store = store;
            // The returned hardware settings are not kept here; each print asks HardwareAsync
            // again.
            await _hardware.GetAsync();
            Show(BarState.Idle, Loc.T("pos.ready"), Loc.T("pos.readyHint"), "");
            // The shift is loaded last, inside the same try. A failure there replaces the ready
            // prompt with the error.
            await LoadShiftAsync();
        }
        catch (Exception e)
        {
            App.WriteLog(e);
            Show(BarState.Error, Loc.F("err.unexpected", e.Message), "", "");
        }
    }

    public async Task RefreshCatalogAsync()
    {
        try
        {
            // The count text is updated only when the catalogue reports a change. Errors are
            // logged and swallowed, so a failed refresh leaves the current catalogue in use.
            if (await _catalog.RefreshIfChangedAsync())
                CatalogText = Loc.F("pos.catalogCount", _catalog.Count);
        }
        catch (Exception e) { App.WriteLog(e); }
    }

    /// <summary>
    /// Day-month-year, then two spaces, then a 24-hour time. The invariant culture keeps the digits
    /// Western in both languages.
    /// </summary>
    public void Tick() => Clock = DateTime.Now.ToString("dd-MM-yyyy  HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// Thousands separators and exactly the currency's decimals. With 3 decimals, 1234.5 becomes
    /// "1,234.500".
    /// </summary>
    private string M(decimal v) => v.ToString("N" + _currency.Decimals, CultureInfo.InvariantCulture);

    private string Name(PosItem item) => item.Name(Loc.Instance.IsArabic);

    private void Show(BarState state, string title, string detail, string amount)
    {
        BarState = state;
        BarTitle = title;
        BarDetail = detail;
        BarAmount = amount;
    }

    private void Fail(string message, string detail = "")
    {
        Show(BarState.Error, message, detail, "");
        // Every failure also plays the system error sound. Show alone stays silent.
        System.Media.SystemSounds.Hand.Play();
    }

    /// <summary>
    /// A null key falls back to the generic unexpected-error text.
    /// </summary>
    private void FailKey(string? key) => Fail(Loc.T(key ?? "err.unexpected"));

    // ---------- customer ----------

    public event EventHandler? CloseRequested;
    public event EventHandler? FocusApproval;
    public event EventHandler? FocusSearch;

    [RelayCommand]
    private async Task OpenCustomerAsync()
    {
        // Opens nothing while PaymentsLocked reports true.
        if (PaymentsLocked()) return;
        CustomerSearch = "";
        NewCustomerName = NewCustomerPhone = "";
        CustomerError = null;
        OpenPanel(CashierPanel.Customer, Loc.T("cust.pick"));
        // An empty search string is sent, so the panel opens already filled with the first 30
        // active customers.
        await SearchCustomersAsync();
        FocusCustomer?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raised on every search. Only the search holding the latest ticket may fill the results, so a
    /// slow earlier query that returns late is dropped instead of overwriting newer ones.
    /// </summary>
    private int _customerTicket;

    private async Task SearchCustomersAsync()
    {
        var ticket = ++_customerTicket;
        try
        {
            var rows = await _customers.SearchAsync(CustomerSearch, activeOnly: true, take: 30);
            if (ticket != _customerTicket) return;
            CustomerResults.Clear();
            // Detail joins the phone and the labelled shareholder number with "  ·  ", skipping a
            // null part. A customer with no shareholder number shows just the phone.
            foreach (var c in rows)
                CustomerResults.Add(new CustomerItem(c, c.Name,
                    string.Join("  ·  ", new[] { c.Phone, c.ShareholderNo is null ? null : Loc.T("pos.shareholder") + " " + c.ShareholderNo }
                        .Where(s => s is not null))));
        }
        catch (Exception e) { App.WriteLog(e); }
    }

    [RelayCommand]
    private void PickCustomer(CustomerItem? item)
    {
        if (item is null) return;
        _cart.CustomerId = item.Row.Id;
        CustomerName = item.Row.Name;
        // A shareholder number already typed on the sale wins. The customer's card number is
        // copied only into a blank field.
        if (item.Row.ShareholderNo is { } card && ShareholderNo.Trim().Length == 0)
            ShareholderNo = card;
        Panel = CashierPanel.None;
        Show(BarState.Ok, Loc.F("cust.selected", item.Row.Name), item.Detail, "");
    }

    [RelayCommand]
    private async Task AddCustomerAsync()
    {
        CustomerError = null;
        try
        {
            // A null id asks for a new customer. The customer is saved as active, and a blank
            // shareholder field is sent as null instead of an empty string.
            var r = await _customers.SaveAsync(new CustomerInput(
                null, NewCustomerName, NewCustomerPhone,
                ShareholderNo.Trim().Length > 0 ? ShareholderNo.Trim() : null,
                null, true));
            // On failure the panel stays open and shows the localized error, and the sale keeps
            // its current customer.
            if (!r.Ok) { CustomerError = Loc.T(r.ErrorKey); return; }
            // Straight onto the sale.
            PickCustomer(new CustomerItem(
                new CustomerRow(r.Value, NewCustomerName.Trim(), NewCustomerPhone.Trim(), null, null, true, 0, 0),
                NewCustomerName.Trim(), NewCustomerPhone.Trim()));
        }
        catch (Exception e) { App.WriteLog(e); CustomerError = Loc.F("err.unexpected", e.Message); }
    }

    [RelayCommand]
    private void RemoveCustomer()
    {
        // Only the customer id and name are cleared. A shareholder number typed for the sale stays
        // in place.
        _cart.CustomerId = null;
        CustomerName = "";
    }

    // ---------- returns ----------

    public ObservableCollection<ReturnLineItem> ReturnLines { get; } = new();
    public ObservableCollection<Choice> RefundChoices { get; } = new();
    /// <summary>
    /// Built once from every ReturnCondition value. Each value's name is both the choice key and
    /// part of its localization key.
    /// </summary>
    public IReadOnlyList<Choice> ConditionChoices { get; } =
        Enum.GetValues<ReturnCondition>().Select(c => new Choice(c.ToString(), Loc.T($"ret.cond.{c}"))).ToList();

    [ObservableProperty] private string returnNumber = "";
    [ObservableProperty] private string returnTitle = "";
    [ObservableProperty] private string returnReason = "";
    /// <summary>
    /// The method name as text, so the refund starts as cash.
    /// </summary>
    [ObservableProperty] private string refundMethod = nameof(PaymentMethod.Cash);
    [ObservableProperty] private string returnTotal = "0.000";
    [ObservableProperty] private string creditText = "";
    [ObservableProperty] private string cardUid = "";

    /// <summary>
    /// Like ApprovalPassword, a plain property with no change notification.
    /// </summary>
    public string ApprovalPin { get; set; } = "";
}
