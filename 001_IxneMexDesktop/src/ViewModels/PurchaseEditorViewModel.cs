/*
 * Drives the goods-receipt editor. LoadAsync fills the supplier dropdown and, for an existing
 * purchase, the header fields and the line items. Typing a search term runs a delayed product
 * search; a single match or a chosen row loads the full product into the entry row, and AddLine
 * checks that row and turns it into a PurchaseLineInput plus a display item. Every change to the
 * lines or to the invoice discount recomputes the totals texts through PurchaseService.Calculate.
 * Saving builds one PurchaseInput from the header and the lines, and receiving saves it as a draft
 * first, then receives it by the returned id.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Catalog;
using IxneMex.Application.Common;
using IxneMex.Application.Inventory;
using IxneMex.Application.Purchasing;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Domain.Catalog;
using IxneMex.Domain.Purchasing;

namespace IxneMex.Desktop.ViewModels;

/// <summary>A purchase (goods receipt): supplier, invoice number, per-item quantity/cost/batch/serial, then receive or save as draft.</summary>
public sealed partial class PurchaseEditorViewModel : ViewModelBase
{
    private readonly PurchaseService _purchases; // drafts, receipts and cancellations
    private readonly SupplierService _suppliers; // the supplier list for the dropdown
    private readonly ProductService _products;
    /// <summary>
    /// Null until the purchase is first saved or loaded; BuildInput passes it as the purchase id,
    /// and the save and receive commands replace it with the id the service returns.
    /// </summary>
    private int? _id;
    /// <summary>
    /// Kept after loading so that OnSupplierIdChanged can read a supplier's payment terms without
    /// another query.
    /// </summary>
    private IReadOnlyList<SupplierRow> _supplierRows = [];
    /// <summary>
    /// The full product behind the entry row, set by PickAsync; AddLine does nothing while it is
    /// null, and it is cleared again after each added line.
    /// </summary>
    private ProductInput? _picked;
    /// <summary>
    /// Raised by one for each search; a search that finds a different value after an await knows a
    /// newer search has started and drops its result.
    /// </summary>
    private int _searchTicket;

    /// <summary>Creates the purchase screen.</summary>
    public PurchaseEditorViewModel(PurchaseService purchases, SupplierService suppliers, ProductService products)
    {
        _purchases = purchases;
        _suppliers = suppliers;
        _products = products;
    }

    public ObservableCollection<Choice> SupplierChoices { get; } = new();

    // Header
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _statusText = "";
    /// <summary>
    /// True for a new page; LoadAsync clears it for a purchase that is not a draft. It blocks line
    /// removal and the due-date defaulting from payment terms.
    /// </summary>
    [ObservableProperty] private bool _isDraft = true;
    [ObservableProperty] private string _supplierId = "";
    [ObservableProperty] private string _supplierInvoiceNo = "";
    [ObservableProperty] private DateTime? _invoiceDate = DateTime.Today;
    [ObservableProperty] private DateTime? _dueDate;
    /// <summary>
    /// Held as text so the user can type freely; Recalculate and BuildInput parse it.
    /// </summary>
    [ObservableProperty] private string _invoiceDiscount = "0";
    [ObservableProperty] private string _notes = "";

    // Totals
    [ObservableProperty] private string _subtotalText = "0.000";
    [ObservableProperty] private string _discountText = "0.000";
    [ObservableProperty] private string _taxText = "0.000";
    [ObservableProperty] private string _totalText = "0.000";

    /// <summary>Raised when the page should close.</summary>
    public event EventHandler? CloseRequested;

    /// <summary>Loads a draft or an existing receipt for editing — or a blank page for a new draft.</summary>
    public async Task LoadAsync(int? id)
    {
        _id = id;
        _supplierRows = await _suppliers.ListAsync(null, false);
        // Inactive suppliers are listed only when an existing purchase is opened, so a saved
        // purchase whose supplier was later deactivated can still show that supplier; a new
        // purchase offers active suppliers only.
        foreach (SupplierRow s in _supplierRows.Where(s => s.IsActive || id.HasValue))
        {
            SupplierChoices.Add(new Choice(s.Id.ToString(), s.Name));
        }
        // A new page loads nothing more, and IsDraft keeps its default of true.
        if (id is null)
        {
            Title = Loc.T("pur.new");
            StatusText = Loc.T("pur.status.Draft");
            return;
        }
        PurchaseDetails d = await _purchases.GetAsync(id.Value);
        Title = Loc.T("pur.invoice") + " " + d.Row.Number;
        // The time and the person who received it are appended only when a receipt time is
        // present.
        StatusText = Loc.T($"pur.status.{d.Row.Status}") + (d.Row.ReceivedAtUtc is { } at
            ? "  ·  " + Format.Local(at) + "  ·  " + d.Row.ReceivedBy : "");
        IsDraft = d.Row.Status == PurchaseStatus.Draft;

        // Setting SupplierId runs OnSupplierIdChanged, which may fill DueDate from payment terms.
        // DueDate is assigned afterwards, so the stored due date wins.
        SupplierId = d.Input.SupplierId.ToString();
        SupplierInvoiceNo = d.Input.SupplierInvoiceNo ?? "";
        InvoiceDate = d.Input.InvoiceDate.ToDateTime(TimeOnly.MinValue);
        DueDate = d.Input.DueDate?.ToDateTime(TimeOnly.MinValue);
        InvoiceDiscount = Num.Money(d.Input.InvoiceDiscount);
        Notes = d.Input.Notes ?? "";

        // Each line fetches its product, which supplies the display name, SKU and variant text.
        foreach (PurchaseLineInput l in d.Input.Lines)
        {
            ProductInput p = (await _products.GetAsync(l.ProductId)).Product;
            Lines.Add(Line(l, p));
        }
        // Totals are computed once, after all loaded lines are in place.
        Recalculate();
    }

    // ------------------------------------------------------------------- lines
    public ObservableCollection<PurchaseLineItem> Lines { get; } = new();

    // Pick a product
    [ObservableProperty] private string _productSearch = "";
    [ObservableProperty] private ProductRow? _pickedRow;
    [ObservableProperty] private string _pickedTitle = "";
    [ObservableProperty] private bool _hasPicked;
    [ObservableProperty] private bool _pickedHasVariants;
    [ObservableProperty] private bool _pickedIsBatch;
    [ObservableProperty] private bool _pickedIsSerial;

    // The entry row
    [ObservableProperty] private string _variantId = "";
    [ObservableProperty] private string _qty = "";
    [ObservableProperty] private string _unitCost = "";
    [ObservableProperty] private string _discount = "";
    [ObservableProperty] private string _taxPercent = "0";
    [ObservableProperty] private string _batchNo = "";
    [ObservableProperty] private DateTime? _productionDate;
    [ObservableProperty] private DateTime? _expiryDate;
    [ObservableProperty] private string _serials = ""; // one per line (for a serialised product)

    public ObservableCollection<ProductRow> Results { get; } = new();
    public ObservableCollection<Choice> VariantChoices { get; } = new();

    /// <summary>
    /// Builds the display row for one line. The spec text joins only the parts that apply, such as
    /// variant, batch with expiry, serials and tax, with a dot separator.
    /// </summary>
    private PurchaseLineItem Line(PurchaseLineInput l, ProductInput p)
    {
        VariantInput? v = l.VariantId is { } vid ? p.Variants.FirstOrDefault(x => x.Id == vid) : null;
        string spec = string.Join("  ·  ",
            new[]
            {
                v is null ? null : InventoryService.VariantText(v.Size, v.Color, v.Model),
                l.BatchNo is null
                    ? null
                    : Loc.T("inv.batch") + " " + l.BatchNo + (l.ExpiryDate is { } e ? $" ({e:dd-MM-yyyy})" : ""),
                l.Serials is { Count: > 0 } s ? "SN " + string.Join(", ", s) : null,
                l.TaxPercent > 0 ? Loc.T("prod.tax") + " " + Num.Qty(l.TaxPercent) + "%" : null
            }.Where(x => x is not null));
        // Tax is not included. For example, qty 3 at cost 1.2345 gives 3.7035, which rounds to
        // 3.704; a discount of 0.5 then leaves 3.204.
        decimal net = Math.Round(l.Qty * l.UnitCost, 3) - l.Discount;
        // The name falls back to the other language when the preferred one is empty.
        return new PurchaseLineItem(l,
            Loc.Instance.IsArabic ? (p.NameAr.Length > 0 ? p.NameAr : p.NameEn) : (p.NameEn.Length > 0 ? p.NameEn : p.NameAr),
            p.Sku, spec, Num.Qty(l.Qty), l.UnitCost.ToString("0.000##", CultureInfo.InvariantCulture),
            l.Discount > 0 ? Num.Money(l.Discount) : "", Num.Money(net));
    }

    private void Recalculate()
    {
        // The parse result is not checked, because totals refresh on every edit; BuildInput is
        // where an unparsable invoice discount is rejected.
        Num.TryParse(InvoiceDiscount, out decimal ds);
        PurchaseTotals t = PurchaseService.Calculate(Lines.Select(l => l.Input).ToList(), ds);
        SubtotalText = Num.Money(t.Subtotal);
        // The one discount figure shown is the line discounts and the invoice discount added
        // together.
        DiscountText = Num.Money(t.LineDiscounts + t.InvoiceDiscount);
        TaxText = Num.Money(t.Tax);
        TotalText = Num.Money(t.Total);
    }

    /// <summary>Searches only among stocked products — a service is never received.</summary>
    private async Task SearchAsync()
    {
        // Waits 200 ms before querying. If "a" and then "ab" are typed within that time, the first
        // call holds ticket 1, sees 2 after the wait and returns.
        int ticket = ++_searchTicket;
        await Task.Delay(200);
        if (ticket != _searchTicket)
        {
            return;
        }
        string s = ProductSearch.Trim();
        // An empty search clears the results without querying.
        var rows = s.Length == 0
            ? []
            : await _products.SearchAsync(new ProductQuery(s, null, true, false, 20));
        // Checked again after the query, because a newer keystroke may have started a search while
        // this one ran.
        if (ticket != _searchTicket)
        {
            return;
        }
        Results.Clear();
        // Products that do not track stock are filtered out here, on the client.
        foreach (ProductRow r in rows.Where(r => r.TrackStock))
        {
            Results.Add(r);
        }
        // A single match is picked automatically, which loads it through OnPickedRowChanged.
        if (Results.Count == 1)
        {
            PickedRow = Results[0];
        }
    }

    private async Task PickAsync(int id)
    {
        // If no product is found, the entry row is left as it was.
        ProductDetails? d = await _products.GetAsync(id);
        if (d is null)
        {
            return;
        }
        _picked = d.Product;
        PickedTitle = (Loc.Instance.IsArabic ? _picked.NameAr : _picked.NameEn) + "  ·  " + _picked.Sku;
        VariantChoices.Clear();
        // Only active variants are offered, and the first one is preselected.
        foreach (VariantInput v in _picked.Variants.Where(v => v.IsActive))
        {
            VariantChoices.Add(new Choice(v.Id!.Value.ToString(),
                InventoryService.VariantText(v.Size, v.Color, v.Model) + " (" + v.Sku + ")"));
        }
        PickedHasVariants = VariantChoices.Count > 0;
        VariantId = VariantChoices.FirstOrDefault()?.Value ?? "";
        PickedIsBatch = _picked.Tracking == TrackingType.Batch;
        PickedIsSerial = _picked.Tracking == TrackingType.Serial;
        // The unit cost starts at the product's cost, written in invariant culture with three to
        // five decimals.
        UnitCost = _picked.Cost.ToString("0.000##", CultureInfo.InvariantCulture);
        // Clears what was entered for the previous product; the tax percent is kept.
        Qty = Discount = BatchNo = Serials = "";
        ExpiryDate = ProductionDate = null;
        HasPicked = true;
        Error = null;
    }

    [RelayCommand]
    private void AddLine()
    {
        Error = null;
        if (_picked?.Id is not { } id)
        {
            return;
        }

        // A serialised receipt is bought serial by serial: the number of units is the number of serials given.
        var serials = Serials.Split(['\n', '\r', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        decimal qty;
        if (PickedIsSerial)
        {
            qty = serials.Count;
        }
        else if (!Num.TryParse(Qty, out qty) || qty <= 0)
        {
            Error = Loc.T("err.stock.qty");
            return;
        }
        if (!Num.TryParse(UnitCost, out decimal unitCost) || unitCost < 0)
        {
            Error = Loc.T("err.purchase.cost");
            return;
        }
        // An empty discount parses to null and is sent as 0; an empty tax percent is treated as
        // "0".
        if (!Num.TryParseOptional(Discount, out decimal? disc) || !Num.TryParse(TaxPercent.Length == 0 ? "0" : TaxPercent, out decimal tax))
        {
            Error = Loc.T("err.number");
            return;
        }
        // A serialised line with no serials is rejected only after the cost and number checks have
        // passed.
        if (PickedIsSerial && qty == 0)
        {
            Error = Loc.T("err.serial.count");
            return;
        }

        // An empty or non-numeric VariantId sends no variant. The batch number is sent only for
        // batch tracking, but the production and expiry dates are sent whenever they are set.
        var line = new PurchaseLineInput(
            id, int.TryParse(VariantId, out int v) ? v : null, qty, unitCost, disc ?? 0, tax,
            PickedIsBatch ? BatchNo : null,
            ProductionDate is { } pd ? DateOnly.FromDateTime(pd) : null,
            ExpiryDate is { } ex ? DateOnly.FromDateTime(ex) : null,
            PickedIsSerial ? serials : null);
        Lines.Add(Line(line, _picked));
        Recalculate();

        // Clear the picker, ready for the next product.
        HasPicked = false;
        _picked = null;
        ProductSearch = "";
        Results.Clear();
    }

    [RelayCommand]
    private void RemoveLine(PurchaseLineItem? item)
    {
        // Lines cannot be removed once the purchase is no longer a draft.
        if (item is null || !IsDraft)
        {
            return;
        }
        Lines.Remove(item);
        Recalculate();
    }

    // ------------------------------------------------------------------- save / receive
    private PurchaseInput? BuildInput()
    {
        // An empty supplier selection fails here, before anything is sent.
        if (!int.TryParse(SupplierId, out int supplier))
        {
            Error = Loc.T("err.purchase.supplier");
            return null;
        }
        if (!Num.TryParse(InvoiceDiscount.Length == 0 ? "0" : InvoiceDiscount, out decimal invoice))
        {
            Error = Loc.T("err.purchase.discount");
            return null;
        }
        // A cleared invoice date is sent as today.
        return new PurchaseInput(_id, supplier, SupplierInvoiceNo,
            DateOnly.FromDateTime(InvoiceDate ?? DateTime.Today),
            DueDate is { } d ? DateOnly.FromDateTime(d) : null,
            invoice, Notes, Lines.Select(l => l.Input).ToList());
    }

    [RelayCommand]
    private Task SaveDraftAsync() => RunAsync(async () =>
    {
        PurchaseInput? input = BuildInput();
        if (input is null)
        {
            return;
        }
        Result<int> r = await _purchases.SaveDraftAsync(input);
        if (!r.Ok)
        {
            Error = Loc.T(r.ErrorKey!);
            return;
        }
        // Remembered so that later saves and receiving refer to this purchase.
        _id = r.Value;
        // Read back to show the number assigned to the saved draft.
        PurchaseDetails d = await _purchases.GetAsync(r.Value);
        Title = Loc.T("pur.invoice") + " " + d.Row.Number;
        Info = Loc.T("pur.draftSaved");
    });

    [RelayCommand]
    private Task ReceiveAsync() => RunAsync(async () =>
    {
        PurchaseInput? input = BuildInput();
        if (input is null)
        {
            return;
        }
        // Current edits are saved first, so the receipt uses what is on screen. If receiving then
        // fails, the draft stays saved and _id already points to it.
        Result<int> saved = await _purchases.SaveDraftAsync(input);
        if (!saved.Ok)
        {
            Error = Loc.T(saved.ErrorKey!);
            return;
        }
        _id = saved.Value;
        Result r = await _purchases.ReceiveAsync(saved.Value);
        if (!r.Ok)
        {
            Error = Loc.T(r.ErrorKey!);
            return;
        }
        // Blocks further line removal and the due-date defaulting from payment terms.
        IsDraft = false;
        PurchaseDetails d = await _purchases.GetAsync(saved.Value);
        Title = Loc.T("pur.invoice") + " " + d.Row.Number;
        StatusText = Loc.T("pur.status.Received") + "  ·  " + Format.Local(d.Row.ReceivedAtUtc) + "  ·  " + d.Row.ReceivedBy;
        Info = Loc.F("pur.received", d.Row.Number);
    });

    /// <summary>Cancels a saved purchase; a page that was never saved just closes.</summary>
    [RelayCommand]
    private Task CancelPurchaseAsync() => RunAsync(async () =>
    {
        // A page that was never saved has nothing to cancel on the server.
        if (_id is not { } id)
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
            return;
        }
        Result r = await _purchases.CancelAsync(id);
        if (!r.Ok)
        {
            Error = Loc.T(r.ErrorKey!);
            return;
        }
        // The page closes only when cancelling succeeds; on failure the error is shown and the
        // page stays open.
        CloseRequested?.Invoke(this, EventArgs.Empty);
    });

    // ------------------------------------------------------------------- select
    partial void OnSupplierIdChanged(string value)
    {
        // Picking a supplier brings their payment terms in: the due date follows the invoice date by that many days.
        if (!IsDraft || !int.TryParse(value, out int id) || _supplierRows.FirstOrDefault(x => x.Id == id) is not { PaymentTermsDays: > 0 } supplier)
        {
            return;
        }
        // With 30-day terms, the due date is set 30 days after the invoice date. With no invoice
        // date, DueDate is left unchanged.
        if (InvoiceDate is { } invoiceDate)
        {
            DueDate = invoiceDate.AddDays(supplier.PaymentTermsDays);
        }
    }
    /// <summary>
    /// Keeps the totals in step with each edit of the discount.
    /// </summary>
    partial void OnInvoiceDiscountChanged(string value) => Recalculate();
    /// <summary>
    /// Each keystroke starts a search; the ticket check in SearchAsync drops any results that are
    /// out of date.
    /// </summary>
    partial void OnProductSearchChanged(string value) => SafeAsync(SearchAsync);
    partial void OnPickedRowChanged(ProductRow? value)
    {
        // A cleared selection loads nothing.
        if (value is not null)
        {
            SafeAsync(() => PickAsync(value.Id));
        }
    }
}
