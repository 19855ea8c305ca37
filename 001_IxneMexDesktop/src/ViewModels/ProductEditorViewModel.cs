/*
 * Backs the product create/edit form: LoadAsync fills the lookup lists and, for an existing
 * product, copies its fields, variants, barcodes and photo into the text and flag properties the
 * form binds to. The variant and barcode commands then edit in-memory lists, checking each entry
 * before it is added. SaveAsync parses the text fields, builds a ProductInput and saves it, then
 * uploads the photo only if it changed, and raises Saved once both steps succeed. LoadAsync must
 * run first, because it fills the cached unit list that barcode rows use and sets the default unit
 * that saving parses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IxneMex.Application.Catalog;
using IxneMex.Application.Purchasing;
using IxneMex.Desktop.Controls;
using IxneMex.Desktop.Localization;
using IxneMex.Domain.Catalog;
using BarcodeRules = IxneMex.Domain.Catalog.Barcodes;

namespace IxneMex.Desktop.ViewModels;

public sealed partial class ProductEditorViewModel : ViewModelBase
{
    private readonly ProductService _products;
    private readonly CatalogService _catalog;
    private readonly SupplierService _suppliers;
    /// <summary>
    /// Null until a product is loaded or first saved; it is passed as the product id in
    /// ProductInput and drives IsNew.
    /// </summary>
    private int? _id;
    /// <summary>
    /// Filled once by LoadAsync and read by Line to turn a unit id into its code; before loading,
    /// barcode rows show no unit.
    /// </summary>
    private IReadOnlyList<UnitRow> _units = Array.Empty<UnitRow>();

    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _nameAr = "";
    [ObservableProperty] private string _nameEn = "";
    [ObservableProperty] private string _sku = "";
    [ObservableProperty] private string _categoryId = "";
    [ObservableProperty] private string _unitId = "";
    [ObservableProperty] private string _taxId = "";
    [ObservableProperty] private string _supplierId = "";
    [ObservableProperty] private string _cost = "0";
    [ObservableProperty] private string _price = "0";
    [ObservableProperty] private string _minStock = "0";
    /// <summary>
    /// Holds a TrackingType member name ("None", "Serial" or "Batch"), which SaveAsync turns back
    /// into the enum with Enum.Parse.
    /// </summary>
    [ObservableProperty] private string _tracking = "None";
    [ObservableProperty] private bool _isWeighed;
    /// <summary>
    /// Only read by SaveAsync when IsWeighed is set; otherwise any text here is ignored and no PLU
    /// is sent.
    /// </summary>
    [ObservableProperty] private string _plu = "";
    [ObservableProperty] private string _warranty = "";
    [ObservableProperty] private bool _trackStock = true;
    [ObservableProperty] private bool _isActive = true;
    [ObservableProperty] private bool _isLocked;
    [ObservableProperty] private string _marginText = "";

    /// <summary>
    /// The New* fields below are the input row for the next barcode; AddBarcode reads and then
    /// partly clears them.
    /// </summary>
    [ObservableProperty] private string _newCode = "";
    [ObservableProperty] private string _newCodeUnitId = "";
    [ObservableProperty] private string _newFactor = "1";
    [ObservableProperty] private string _newCodePrice = "";
    [ObservableProperty] private string _newCodeVariant = "";

    /// <summary>
    /// Input row for the next variant, cleared in full by AddVariant after a successful add.
    /// </summary>
    [ObservableProperty] private string _newSize = "";
    [ObservableProperty] private string _newColor = "";
    [ObservableProperty] private string _newModel = "";
    [ObservableProperty] private string _newVariantSku = "";
    [ObservableProperty] private string _newVariantPrice = "";

    [ObservableProperty] private byte[]? _image;
    /// <summary>
    /// Set by SetImage so that SaveAsync knows to send Image, including a null meaning the photo
    /// was removed.
    /// </summary>
    private bool _imageChanged;

    public ProductEditorViewModel(ProductService products, CatalogService catalog, SupplierService suppliers)
    {
        _products = products;
        _catalog = catalog;
        _suppliers = suppliers;
    }

    public ObservableCollection<Choice> CategoryChoices { get; } = new();
    public ObservableCollection<Choice> UnitChoices { get; } = new();
    public ObservableCollection<Choice> TaxChoices { get; } = new();
    public ObservableCollection<Choice> SupplierChoices { get; } = new();
    public ObservableCollection<Choice> VariantChoices { get; } = new();

    public IReadOnlyList<Choice> TrackingChoices { get; } =
    [
        new Choice("None", Loc.T("prod.track.none")),
        new Choice("Serial", Loc.T("prod.track.serial")),
        new Choice("Batch", Loc.T("prod.track.batch")),
    ];

    public ObservableCollection<VariantLine> Variants { get; } = new();
    public ObservableCollection<BarcodeLine> Barcodes { get; } = new();

    public bool IsNew => _id is null;

    public event EventHandler? Saved;

    /// <summary>
    /// Each call appends to the choice lists without clearing them, so a second call on the same
    /// instance would list every entry twice.
    /// </summary>
    public async Task LoadAsync(int? id)
    {
        _id = id;
        _units = await _catalog.UnitsAsync();
        var ar = Loc.Instance.IsArabic;

        CategoryChoices.Add(new Choice("", Loc.T("prod.noCategory")));
        foreach (var c in await _catalog.CategoriesAsync(false))
            CategoryChoices.Add(new Choice(c.Id.ToString(), new string(' ', c.Depth * 4) + (ar ? c.NameAr : c.NameEn)));

        foreach (var u in _units)
            UnitChoices.Add(new Choice(u.Id.ToString(), (ar ? u.NameAr : u.NameEn) + " (" + u.Code + ")"));

        // Only active tax rates are offered, so a product whose saved rate is inactive has a TaxId
        // with no matching choice.
        foreach (var t in await _catalog.TaxRatesAsync())
            if (t.IsActive)
                TaxChoices.Add(new Choice(t.Id.ToString(), (ar ? t.NameAr : t.NameEn) + " — " + Num.Qty(t.Percent) + "%"));

        SupplierChoices.Add(new Choice("", Loc.T("prod.noSupplier")));
        foreach (var s in await _suppliers.ListAsync(null, true))
            SupplierChoices.Add(new Choice(s.Id.ToString(), s.Name));

        if (id is null)
        {
            Title = Loc.T("prod.new");
            // First throws if no unit has the code "PCS", so a new product cannot be opened
            // without that unit.
            UnitId = _units.First(u => u.Code == "PCS").Id.ToString();
            // Defaults to the first active tax rate, or no tax when none is active.
            TaxId = TaxChoices.FirstOrDefault()?.Value ?? "";
        }
        else
        {
            // A missing product ends loading with an exception rather than opening an empty form.
            var details = await _products.GetAsync(id.Value) ?? throw new InvalidOperationException("product");
            var p = details.Product;
            Title = Loc.T("prod.edit");
            (NameAr, NameEn, Sku) = (p.NameAr, p.NameEn, p.Sku);
            CategoryId = p.CategoryId?.ToString() ?? "";
            UnitId = p.UnitId.ToString();
            TaxId = p.TaxRateId?.ToString() ?? "";
            SupplierId = p.SupplierId?.ToString() ?? "";
            Cost = Num.Money(p.Cost);
            Price = Num.Money(p.Price);
            MinStock = Num.Qty(p.MinStock);
            Tracking = p.Tracking.ToString();
            IsWeighed = p.IsWeighed;
            Plu = p.Plu?.ToString() ?? "";
            Warranty = p.WarrantyMonths?.ToString() ?? "";
            TrackStock = p.TrackStock;
            IsActive = p.IsActive;
            // Products that already have stock movements are marked locked so the form can
            // restrict edits.
            IsLocked = details.HasMovements;

            // Variants must be filled before barcodes, because Line looks up a barcode's variant
            // SKU in Variants to show its text.
            foreach (var v in p.Variants)
                Variants.Add(new VariantLine
                {
                    Id = v.Id,
                    Size = v.Size,
                    Color = v.Color,
                    Model = v.Model,
                    Sku = v.Sku,
                    Price = v.Price is decimal vp ? Num.Money(vp) : "",
                    IsActive = v.IsActive,
                });

            foreach (var b in p.Barcodes)
                Barcodes.Add(Line(b.Code, b.VariantSku, b.UnitId, b.Factor, b.Price));

            if (details.HasImage)
                Image = await _products.GetImageAsync(id.Value);
        }

        // The new-barcode unit starts as the product's own unit.
        NewCodeUnitId = UnitId;
        RefreshVariantChoices();
        UpdateMargin();
    }

    partial void OnCostChanged(string value) => UpdateMargin();
    partial void OnPriceChanged(string value) => UpdateMargin();

    private void UpdateMargin()
    {
        // The margin is shown only when both values parse and the price is above zero, which also
        // avoids dividing by zero; for example, cost 7.5 and price 10 give a profit of 2.5 and a
        // margin of 25.0%.
        MarginText = Num.TryParse(Cost, out var cost) && Num.TryParse(Price, out var price) && price > 0
            ? Loc.F("prod.marginValue",
                Num.Money(price - cost),
                Math.Round((price - cost) / price * 100m, 1).ToString(CultureInfo.InvariantCulture))
            : "";
    }

    /// <summary>
    /// Builds a barcode row with display strings; a null variant SKU means the code applies to all
    /// variants, and a missing price shows as a dash.
    /// </summary>
    private BarcodeLine Line(string code, string? variantSku, int unitId, decimal factor, decimal? price)
    {
        var unit = _units.FirstOrDefault(u => u.Id == unitId);
        var variant = variantSku is null ? null : Variants.FirstOrDefault(v => v.Sku == variantSku)?.Text;
        var unitText = unit?.Code + (variant is null ? "" : "  ·  " + variant);
        var factorText = "× " + Num.Qty(factor);
        var priceText = price is decimal p ? Num.Money(p) : "—";
        return new BarcodeLine(code, variantSku, unitId, factor, price, unitText, factorText, priceText);
    }

    /// <summary>
    /// Rebuilds the variant picker with an "all variants" entry (value "") first and resets the
    /// selection to it, so a removed variant cannot stay selected.
    /// </summary>
    private void RefreshVariantChoices()
    {
        VariantChoices.Clear();
        VariantChoices.Add(new Choice("", Loc.T("prod.allVariants")));
        foreach (var v in Variants)
            VariantChoices.Add(new Choice(v.Sku, v.Text + " (" + v.Sku + ")"));
        NewCodeVariant = "";
    }

    [RelayCommand]
    private Task GenerateBarcodeAsync() => RunAsync(async () =>
    {
        NewCode = await _products.NextInternalBarcodeAsync();
    });

    [RelayCommand]
    private void AddBarcode()
    {
        Error = null;
        var code = NewCode.Trim();
        if (!BarcodeRules.IsValid(code))
        {
            Error = Loc.T("err.barcode.invalid");
            return;
        }
        // Duplicates are only checked against codes in this form, by exact match.
        if (Barcodes.Any(b => b.Code == code))
        {
            Error = Loc.T("err.barcode.exists");
            return;
        }
        if (!Num.TryParse(NewFactor, out var factor) || factor <= 0)
        {
            Error = Loc.T("err.barcode.factor");
            return;
        }
        if (!Num.TryParseOptional(NewCodePrice, out var price))
        {
            Error = Loc.T("err.number");
            return;
        }
        if (!int.TryParse(NewCodeUnitId, out var unitId))
        {
            Error = Loc.T("err.product.unit");
            return;
        }

        // An empty variant selection is stored as null, meaning the barcode covers every variant.
        // The unit and variant choices are kept after adding, so several codes can be entered for
        // the same unit.
        Barcodes.Add(Line(code, NewCodeVariant.Length > 0 ? NewCodeVariant : null, unitId, factor, price));
        NewCode = "";
        NewFactor = "1";
        NewCodePrice = "";
    }

    [RelayCommand]
    private void RemoveBarcode(BarcodeLine line) => Barcodes.Remove(line);

    [RelayCommand]
    private void AddVariant()
    {
        Error = null;
        var sku = NewVariantSku.Trim();
        // With no SKU typed, one is built from the product SKU and the next position, for example
        // "TEE" with two variants gives "TEE-3".
        if (sku.Length == 0)
            sku = $"{Sku.Trim()}-{Variants.Count + 1}";

        // SKU clashes are checked case-insensitively against the other variants in the list only.
        if (Variants.Any(v => string.Equals(v.Sku, sku, StringComparison.OrdinalIgnoreCase)))
        {
            Error = Loc.T("err.product.skuExists");
            return;
        }
        if (string.IsNullOrWhiteSpace(NewSize) && string.IsNullOrWhiteSpace(NewColor) && string.IsNullOrWhiteSpace(NewModel))
        {
            Error = Loc.T("err.variant.empty");
            return;
        }
        // The price is only checked here and is kept as trimmed text; SaveAsync parses it again.
        // New variants have no Id.
        if (!Num.TryParseOptional(NewVariantPrice, out _))
        {
            Error = Loc.T("err.number");
            return;
        }

        Variants.Add(new VariantLine
        {
            Size = NewSize.Trim(),
            Color = NewColor.Trim(),
            Model = NewModel.Trim(),
            Sku = sku,
            Price = NewVariantPrice.Trim(),
        });
        NewSize = NewColor = NewModel = NewVariantSku = NewVariantPrice = "";
        RefreshVariantChoices();
    }

    [RelayCommand]
    private void RemoveVariant(VariantLine line)
    {
        Variants.Remove(line);
        // Barcodes tied to the removed variant's SKU are removed too; ToList takes a copy first
        // because an ObservableCollection cannot be changed while it is being enumerated.
        foreach (var b in Barcodes.Where(b => b.VariantSku == line.Sku).ToList())
            Barcodes.Remove(b);
        RefreshVariantChoices();
    }

    public void SetImage(byte[]? data)
    {
        // A null value means the photo should be removed on the next save.
        Image = data;
        _imageChanged = true;
    }

    [RelayCommand]
    private void RemoveImage() => SetImage(null);

    [RelayCommand]
    private Task SaveAsync() => RunAsync(async () =>
    {
        // Cost, price and minimum stock must all parse. Unlike the optional fields, an empty value
        // here is rejected by TryParse.
        if (!Num.TryParse(Cost, out var cost) || !Num.TryParse(Price, out var price) || !Num.TryParse(MinStock, out var minStock))
        {
            Error = Loc.T("err.number");
            return;
        }

        int? plu = null;
        if (IsWeighed)
        {
            if (!int.TryParse(Plu, out var p))
            {
                Error = Loc.T("err.product.plu");
                return;
            }
            plu = p;
        }

        int? warranty = null;
        // A blank warranty means no warranty; any other text must be a whole number of months.
        if (Warranty.Trim().Length > 0)
        {
            if (!int.TryParse(Warranty, out var w))
            {
                Error = Loc.T("err.product.warranty");
                return;
            }
            warranty = w;
        }

        var variants = new List<VariantInput>();
        foreach (var v in Variants)
        {
            // Variant prices are parsed again here because they are stored as text; an empty price
            // becomes null.
            if (!Num.TryParseOptional(v.Price, out var vp))
            {
                Error = Loc.T("err.number");
                return;
            }
            variants.Add(new VariantInput(v.Id, v.Size, v.Color, v.Model, v.Sku, vp, v.IsActive));
        }

        var input = new ProductInput(
            _id,
            NameAr,
            NameEn,
            Sku,
            int.TryParse(CategoryId, out var categoryId) ? categoryId : null,
            int.Parse(UnitId),
            int.TryParse(TaxId, out var taxId) ? taxId : null,
            cost,
            price,
            minStock,
            Enum.Parse<TrackingType>(Tracking),
            IsWeighed,
            plu,
            warranty,
            TrackStock,
            IsActive,
            variants,
            Barcodes.Select(b => new BarcodeInput(b.Code, b.VariantSku, b.UnitId, b.Factor, b.Price)).ToList(),
            int.TryParse(SupplierId, out var supplierId) ? supplierId : null);

        var result = await _products.SaveAsync(input);
        if (!result.Ok)
        {
            Error = Loc.T(result.ErrorKey);
            return;
        }
        // Keeping the returned id means a second save from the same form sends this id instead of
        // null.
        _id = result.Value;

        // The photo is sent only after the product is saved, because it needs the product id. If
        // the upload fails, the product stays saved but Saved is not raised.
        if (_imageChanged)
        {
            var imageResult = await _products.SetImageAsync(result.Value, Image);
            if (!imageResult.Ok)
            {
                Error = Loc.T(imageResult.ErrorKey);
                return;
            }
        }

        // Raised only when the product and, if needed, the photo were both saved.
        Saved?.Invoke(this, EventArgs.Empty);
    });
}
