/*
 * Runs a manual stock movement screen. A debounced search fills Results with stock-tracked
 * products. Picking one loads its active variants, tracking mode and cost, and then the on-hand
 * total and the batch or serial pick lists are reloaded whenever the variant or movement type
 * changes. Applying builds one adjust request from the quantity or the serials and, on success,
 * sets ChangedSomething and reloads the picks. _product is the shared state every later step
 * reads, and refresh and apply do nothing until it is loaded.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Catalog;
using IxneMex.Application.Inventory;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Domain.Inventory;
using System.Collections.ObjectModel;

namespace IxneMex.Desktop.ViewModels;

/// <summary>Counter adjustments and receipts: pick the product (and its variant), pick the serial
/// or batch from what's in stock, or state it for an inbound.</summary>
public sealed partial class AdjustViewModel : ViewModelBase
{
    private readonly ProductService _products;
    private readonly InventoryService _inventory;
    /// <summary>
    /// Null until LoadProductAsync gets details back; RefreshPicksAsync and ApplyAsync return early
    /// while it is null.
    /// </summary>
    private ProductInput? _product;
    /// <summary>
    /// Bumped by each search, so a search whose ticket no longer matches knows a newer keystroke
    /// has overtaken it.
    /// </summary>
    private int _searchTicket;
    /// <summary>
    /// Bumped by each refresh of the pick lists, so a refresh overtaken by a newer one (a variant
    /// or type change while it awaited) stops before it fills the lists.
    /// </summary>
    private int _picksTicket;

    public AdjustViewModel(ProductService products, InventoryService inventory)
    {
        _products = products;
        _inventory = inventory;
    }

    [ObservableProperty]
    public partial string Search { get; set; }

    [ObservableProperty]
    public partial ProductRow? Picked { get; set; }

    [ObservableProperty]
    public partial string ProductTitle { get; set; }

    [ObservableProperty]
    public partial string VariantId { get; set; }

    [ObservableProperty]
    public partial string Type { get; set; }

    [ObservableProperty]
    public partial string Qty { get; set; }

    [ObservableProperty]
    public partial string Reason { get; set; }

    [ObservableProperty]
    public partial string UnitCost { get; set; }

    /// <summary>A new lot's batch number on an inbound.</summary>
    [ObservableProperty]
    public partial string BatchNo { get; set; }

    [ObservableProperty]
    public partial DateTime? ProductionDate { get; set; }

    [ObservableProperty]
    public partial DateTime? ExpiryDate { get; set; }

    /// <summary>The lot an issue is taken from.</summary>
    [ObservableProperty]
    public partial int? BatchId { get; set; }

    /// <summary>The serials typed or pasted for an inbound, one per line.</summary>
    [ObservableProperty]
    public partial string SerialsText { get; set; }

    [ObservableProperty]
    public partial string OnHandText { get; set; }

    [ObservableProperty]
    public partial bool HasProduct { get; set; }

    [ObservableProperty]
    public partial bool HasVariants { get; set; }

    [ObservableProperty]
    public partial bool IsInbound { get; set; }

    [ObservableProperty]
    public partial bool IsBatch { get; set; }

    [ObservableProperty]
    public partial bool IsSerial { get; set; }

    /// <summary>Set when a stock move went through, so the host refreshes what it shows.</summary>
    public bool ChangedSomething { get; private set; }

    public ObservableCollection<ProductRow> Results { get; } = [];

    public ObservableCollection<Choice> VariantChoices { get; } = [];

    /// <summary>The lots of this product and size that have something left — the batch an issue
    /// is taken from.</summary>
    public ObservableCollection<PickOption> BatchChoices { get; } = [];

    /// <summary>Every serial of this product and size that is in stock.</summary>
    public ObservableCollection<SerialPick> SerialChoices { get; } = [];

    /// <summary>Every movement type, with its localized label.</summary>
    public IReadOnlyList<Choice> TypeChoices { get; } = Enum.GetValues<MovementType>()
        .Select(t => new Choice(t.ToString(), Loc.T($"mv.{t}"))).ToList();

    /// <summary>
    /// Every edit starts a search; the ticket check inside SearchProductsAsync keeps only the
    /// latest one.
    /// </summary>
    partial void OnSearchChanged(string value) => SafeAsync(SearchProductsAsync);

    partial void OnPickedChanged(ProductRow? value)
    {
        if (value is not null)
        {
            SafeAsync(() => LoadProductAsync(value.Id));
        }
    }

    partial void OnVariantIdChanged(string value) => SafeAsync(RefreshPicksAsync);

    partial void OnTypeChanged(string value)
    {
        // Enum.Parse throws on text that is not a MovementType name. IsInbound is set before the
        // refresh because RefreshPicksAsync skips the batch and serial lists for inbound types.
        IsInbound = InventoryService.IsIn(Enum.Parse<MovementType>(value));
        SafeAsync(RefreshPicksAsync);
    }

    private async Task SearchProductsAsync()
    {
        var ticket = ++_searchTicket;
        // Typing "ab" quickly gives ticket 1, then ticket 2. After the delay the first call sees
        // _searchTicket 2 and returns, so only the last keystroke queries.
        await Task.Delay(200);
        if (ticket != _searchTicket)
        {
            return;
        }

        var text = Search.Trim();
        var rows = text.Length == 0
            ? Array.Empty<ProductRow>()
            : await _products.SearchAsync(new ProductQuery(text, ActiveOnly: true, Take: 20));
        // Checked again because the query can finish after a newer search started, and its rows
        // would otherwise replace newer ones.
        if (ticket != _searchTicket)
        {
            return;
        }

        Results.Clear();
        // Only stock-tracked products are listed; blank search text leaves the list empty.
        foreach (var row in rows.Where(r => r.TrackStock))
        {
            Results.Add(row);
        }

        // A single match is picked automatically, which fires OnPickedChanged and loads it.
        if (Results.Count == 1)
        {
            Picked = Results[0];
        }
    }

    private async Task LoadProductAsync(int id)
    {
        var details = await _products.GetAsync(id);
        if (details is null)
        {
            return;
        }

        _product = details.Product;
        ProductTitle = $"{(Loc.Instance.IsArabic ? _product.NameAr : _product.NameEn)}  ·  {_product.Sku}";
        IsBatch = _product.Tracking == Domain.Catalog.TrackingType.Batch;
        IsSerial = _product.Tracking == Domain.Catalog.TrackingType.Serial;

        VariantChoices.Clear();
        foreach (var v in _product.Variants.Where(v => v.IsActive))
        {
            // The variant id is kept as text so it can bind as the choice value; CurrentVariant
            // parses it back.
            VariantChoices.Add(new Choice(v.Id!.Value.ToString(),
                InventoryService.VariantText(v.Size, v.Color, v.Model) + $" ({v.Sku})"));
        }

        HasVariants = VariantChoices.Count > 0;
        // A product without variants gets "", which CurrentVariant reads as null. If the value is
        // unchanged the change hook does not fire, so the refresh at the end of this method covers
        // it.
        VariantId = VariantChoices.FirstOrDefault()?.Value ?? "";
        UnitCost = Num.Money(_product.Cost);
        HasProduct = true;
        // Clears messages left from the previous product.
        Error = Info = null;

        await RefreshPicksAsync();
    }

    /// <summary>The selected variant's id, or null when none is chosen.</summary>
    private int? CurrentVariant => int.TryParse(VariantId, out var v) ? v : null;

    private async Task RefreshPicksAsync()
    {
        // Nothing is listed until a product with an id is loaded.
        if (_product?.Id is not { } pid)
        {
            return;
        }

        var ticket = ++_picksTicket;
        // Stock belongs to one size — the total shown and the pick lists are that size's.
        var rows = await _inventory.BalancesAsync(new StockQuery(_product.Sku));
        if (ticket != _picksTicket) return;
        // Balances come by SKU and are narrowed to this product, and to rows labelled with the
        // chosen variant. For example, with M at 3 and L at 5 and M chosen, on-hand shows 3; with
        // no variant chosen it shows 8.
        var onHand = rows
            .Where(r => r.ProductId == pid && (CurrentVariant is null || r.VariantText == VariantLabel()))
            .Sum(r => r.OnHand);
        OnHandText = Loc.F("adj.onHand", Num.Qty(onHand));

        BatchChoices.Clear();
        SerialChoices.Clear();
        // Only non-inbound movements take from an existing lot, so inbound leaves the list empty.
        if (IsBatch && !IsInbound)
        {
            // Only batches with something left to take may be the one taken from.
            var batches = await _inventory.BatchesInStockAsync(pid, CurrentVariant);
            if (ticket != _picksTicket) return;
            foreach (var option in batches)
            {
                // The with-expression makes a copy whose label carries the quantity left.
                BatchChoices.Add(option with { Text = option.Text + "  —  " + Num.Qty(option.OnHand) });
            }

            // Defaults to the first lot, or null when none has stock.
            BatchId = BatchChoices.FirstOrDefault()?.Id;
        }

        if (IsSerial && !IsInbound)
        {
            // The serials that are here now are what an issue can take.
            var serials = await _inventory.SerialsInStockAsync(pid, CurrentVariant);
            if (ticket != _picksTicket) return;
            foreach (var serial in serials)
            {
                // ApplyAsync sends only the serials whose IsChecked is set.
                SerialChoices.Add(new SerialPick { Serial = serial });
            }
        }
    }

    /// <summary>The variant label the rows of the selected size carry.</summary>
    private string? VariantLabel()
    {
        // Null when no variant is chosen or the id is not among the product's variants.
        var variant = _product?.Variants.FirstOrDefault(x => x.Id == CurrentVariant);
        return variant is null ? null : InventoryService.VariantText(variant.Size, variant.Color, variant.Model);
    }

    [RelayCommand]
    private Task ApplyAsync() => RunAsync(async () =>
    {
        if (_product?.Id is not { } pid)
        {
            return;
        }

        // Same parse rule as OnTypeChanged: Type must hold a MovementType name.
        var type = Enum.Parse<MovementType>(Type);

        // What goes in or out, and the serial numbers when there is one.
        IReadOnlyList<string>? serials = null;
        decimal qty;
        if (IsSerial)
        {
            // An issue takes units that are here; an inbound registers exactly those pasted.
            serials = IsInbound
                ? SerialsText.Split(['\n', '\r', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : SerialChoices.Where(s => s.IsChecked).Select(s => s.Serial).ToList();
            // For serial products the Qty text is ignored and the count is the quantity.
            qty = serials.Count;
        }
        else if (!Num.TryParse(Qty, out qty))
        {
            Error = Loc.T("err.stock.qty");
            return;
        }

        decimal? cost = null;
        // Cost is parsed only for inbound; other types send null.
        if (IsInbound && !Num.TryParseOptional(UnitCost, out cost))
        {
            Error = Loc.T("err.number");
            return;
        }

        // Only an inbound starts a new batch; the rest are lots already made.
        var result = await _inventory.AdjustAsync(new AdjustRequest(pid, CurrentVariant, type, qty,
            Reason, cost, IsBatch && IsInbound ? BatchNo : null,
            ProductionDate is { } pd ? DateOnly.FromDateTime(pd) : null,
            ExpiryDate is { } ed ? DateOnly.FromDateTime(ed) : null,
            IsBatch && !IsInbound ? BatchId : null, serials));
        if (!result.Ok)
        {
            // The service's error key is shown through localization; nothing is cleared on
            // failure.
            Error = Loc.T(result.ErrorKey);
            return;
        }

        // Stays true for the rest of this view model's life, so the host can refresh after the
        // screen closes.
        ChangedSomething = true;
        Info = Loc.F("adj.done", Loc.T($"mv.{type}"), Num.Qty(qty));
        // Only the quantity and pasted serials are cleared. The cost, batch number and dates stay,
        // and the refresh updates on-hand and drops lots or serials no longer in stock.
        Qty = SerialsText = "";
        await RefreshPicksAsync();
    });
}
