/*
 * Holds the active product catalog as an in-memory snapshot and resolves scanned or typed codes to
 * priced items without touching the database after a load. LoadAsync reads products, variants,
 * barcodes, units and image ids in one pass and builds several lookup dictionaries inside a new
 * Snapshot. It then publishes that snapshot with a single field assignment. RefreshIfChangedAsync
 * compares a cheap signature string against the stored one and calls LoadAsync only when they
 * differ. Lookup tries exact barcode rows first, then scale labels, then SKU, then short PLU
 * digits. Search, ForItem, Resolve, VariantsOf and QuickItems all read whatever snapshot is
 * current.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Inventory;
using IxneMex.Application.Platform;
using IxneMex.Domain.Catalog;

namespace IxneMex.Application.Sales;

/// <summary>
/// Builds and serves the POS catalog as an immutable snapshot. Reads never
/// touch the database once loaded; <see cref="RefreshIfChangedAsync"/> swaps
/// in a new snapshot in one reference assignment when the catalog changes,
/// so the UI thread always sees a consistent picture.
/// </summary>
public sealed class PosCatalog
{
    private readonly IAppDbContextFactory _factory;
    private readonly PosSettingsService _posSettings;
    /// <summary>
    /// Starts empty, so every lookup before the first LoadAsync returns NotFound and Count is 0.
    /// </summary>
    private Snapshot _snap = new();
    private PosSettings _settings = PosSettings.Defaults;

    public PosCatalog(IAppDbContextFactory factory, PosSettingsService posSettings)
        => (_factory, _posSettings) = (factory, posSettings);

    /// <summary>The current operational settings (scale codes, string widths, etc).</summary>
    public PosSettings Settings => _settings;

    /// <summary>
    /// Counts base products only; variant items are held separately and are not included.
    /// </summary>
    public int Count => _snap.Products.Count;

    public async Task LoadAsync()
    {
        // Settings are reloaded on every rebuild, and because the signature includes the pos.*
        // setting values, a settings change alone triggers a reload.
        _settings = await _posSettings.GetAsync();
        await using var db = _factory.Create();
        // The signature is taken before products are read, so an edit landing between the two
        // reads leaves a stale signature and forces another rebuild on the next check rather than
        // being missed.
        var signature = await SignatureAsync(db);

        var products = await db.Products.AsNoTracking()
            .Where(p => p.IsActive)
            .Include(p => p.Unit)
            .Include(p => p.TaxRate)
            .Include(p => p.Category)
            .Include(p => p.Variants)
            .Include(p => p.Barcodes)
            .ToListAsync();

        var images = (await db.ProductImages.Select(i => i.ProductId).ToListAsync()).ToHashSet();
        var unitsById = await db.Units.AsNoTracking().ToDictionaryAsync(u => u.Id, u => u.Code);

        var snap = new Snapshot { Signature = signature };
        foreach (var p in products)
        {
            // An inactive tax rate is treated as no tax, so items get TaxPercent 0 and exclusive
            // pricing.
            var tax = p.TaxRate is { IsActive: true } t ? t : null;
            var activeVariants = p.Variants.Where(v => v.IsActive).ToList();
            var prod = ToItem(null);
            snap.Products[p.Id] = prod;
            snap.All.Add(prod);
            // Product and variant SKUs share one dictionary, and indexer assignment means the last
            // item written under a SKU wins.
            snap.BySku[p.Sku] = prod;
            if (p.Plu is { } plu) snap.ByPlu[plu] = prod;

            var vitems = new List<PosItem>();
            foreach (var pv in activeVariants)
            {
                var vi = ToItem(pv);
                snap.Variants[pv.Id] = vi;
                snap.BySku[pv.Sku] = vi;
                vitems.Add(vi);
            }
            snap.VariantsOf[p.Id] = vitems;

            foreach (var b in p.Barcodes)
            {
                // Barcodes tied to an inactive variant are skipped, because that variant never
                // entered the Variants map.
                if (b.VariantId is { } vid && !snap.Variants.ContainsKey(vid)) continue;
                // A barcode row whose unit id is not in the units table falls back to the
                // product's own unit code.
                var unitCode = unitsById.GetValueOrDefault(b.UnitId, p.Unit.Code);
                snap.Barcodes[b.Code] = new BarcodeHit(p.Id, b.VariantId, unitCode, b.Factor, b.Price);
            }

            PosItem ToItem(ProductVariant? v) => new(
                ProductId: p.Id, VariantId: v?.Id,
                NameAr: p.NameAr, NameEn: p.NameEn,
                Sku: v?.Sku ?? p.Sku, UnitCode: p.Unit.Code, AllowsDecimal: p.Unit.AllowsDecimal,
                Price: v?.Price ?? p.Price,
                TaxPercent: tax?.Percent ?? 0, TaxInclusive: tax?.IsInclusive ?? false,
                Tracking: p.Tracking, IsWeighed: p.IsWeighed, Plu: p.Plu,
                CategoryId: p.CategoryId, CategoryColor: p.Category?.Color,
                HasVariants: activeVariants.Count > 0,
                VariantText: v is null ? null : InventoryService.VariantText(v.Size, v.Color, v.Model),
                HasImage: images.Contains(p.Id), HasBarcode: p.Barcodes.Count > 0);
        }
        // The new snapshot is fully built before this one reference swap, so readers see either
        // the old snapshot or the new one, never a partial one.
        _snap = snap;
    }

    /// <summary>
    /// Cheap staleness check: product count plus max per-row version plus a
    /// barcode-row signature and the variants' fields. Returns true when the snapshot was rebuilt.
    /// </summary>
    public async Task<bool> RefreshIfChangedAsync()
    {
        await using var db = _factory.Create();
        var sig = await SignatureAsync(db);
        // Equal signatures mean nothing relevant changed, and the current snapshot is kept.
        if (sig == _snap.Signature) return false;
        await LoadAsync();
        return true;
    }

    private static async Task<string> SignatureAsync(IAppDbContext db)
    {
        var products = await db.Products.Select(p => p.RowVersion).ToListAsync();
        // The highest row version is chosen byte by byte through RowVersionComparer, and 0 stands
        // in when there are no products.
        var maxVersion = products.Count == 0 ? "0" : Convert.ToHexString(products.Max(new RowVersionComparer())!);
        var barcodes = await db.ProductBarcodes.CountAsync();
        // The highest barcode id catches a delete plus an add, which leaves the count unchanged
        // but raises the max id.
        var maxBarcode = await db.ProductBarcodes.MaxAsync(b => (int?)b.Id) ?? 0;
        // Variants are edited in place without touching their product's row, so their fields are
        // part of the signature: a new price, SKU, label or deactivation forces a rebuild.
        var variants = string.Join(",", await db.ProductVariants.OrderBy(v => v.Id)
            .Select(v => v.Id + ":" + v.Sku + ":" + v.Size + ":" + v.Color + ":" + v.Model + ":" + v.Price + ":" + v.IsActive)
            .ToListAsync());

        var taxes = string.Join(",", await db.TaxRates
            .Select(t => t.Percent + ":" + t.IsActive + ":" + t.IsInclusive).ToListAsync());

        var settings = string.Join(",", await db.Settings
            .Where(x => x.Key.StartsWith("pos."))
            .Select(x => x.Value).ToListAsync());

        // Parts are joined with "|", for example
        // "120|00000000000007D1|300|412|7:SHIRT-L:L:::6.000:True,…|15:True:False|…".
        return products.Count + "|" + maxVersion + "|" + barcodes + "|" + maxBarcode + "|" + variants
            + "|" + taxes + "|" + settings;
    }

    /// <summary>
    /// Resolve a barcode scan, a numeric code, or an internal scale label.
    /// Barcode rows win first; internal scale labels only decode when they do
    /// not collide with a real barcode.
    /// </summary>
    public LookupResult Lookup(string code)
    {
        code = code.Trim();
        if (code.Length == 0) return LookupResult.NotFound;

        // Reads go through this local copy, so a refresh that swaps _snap mid-lookup cannot mix
        // two snapshots.
        var snap = _snap;

        // 1. Exact barcode hit (EAN-13/EAN-8/UPC-A/itf/etc) or an explicit-price
        //    printed label whose whole code IS the barcode row.
        if (snap.Barcodes.TryGetValue(code, out var hit) && snap.Products.TryGetValue(hit.ProductId, out var baseItem))
        {
            // A barcode bound to a variant resolves to that variant's item, whose non-null
            // VariantId keeps it out of the NeedsVariant branch below.
            PosItem item = hit.VariantId is { } v ? snap.Variants[v] : baseItem;
            if (item.HasVariants && item.VariantId is null) return new LookupResult(LookupStatus.NeedsVariant, item, code, hit.UnitCode, hit.Factor, 0, null);
            // A printed price on the barcode row wins; otherwise the unit price is multiplied by
            // the pack factor, e.g. 2.50 × 6 = 15.000.
            var price = hit.Price ?? Math.Round(item.Price * hit.Factor, 3);
            return new LookupResult(LookupStatus.Found, item, code, hit.UnitCode, hit.Factor, price, null);
        }

        // 2. Internal scale barcode - but only when the catalog has no real
        //    barcode taking that code (a manufacturer EAN-13 starting with
        //    '2' must never be misread as a scale reading).
        if (ScaleLabel.TryParse(code, _settings, out var scale) && snap.ByPlu.TryGetValue(scale.Plu, out var weighed))
        {
            // A label with a weight uses it directly; a price-only label derives the weight, e.g.
            // 7.50 ÷ 2.50 per kg = 3.000; a zero item price gives 0, which then returns NotFound.
            var qty = scale.WeightKg ?? (weighed.Price > 0 ? Math.Round(scale.Price!.Value / weighed.Price, 3) : 0);
            if (qty <= 0) return LookupResult.NotFound;
            return new LookupResult(LookupStatus.Found, weighed, code, weighed.UnitCode, 1, weighed.Price, qty);
        }

        // 3. SKU, then plain digits as a manual PLU lookup.
        if (snap.BySku.TryGetValue(code, out var bySku)) return ForItem(bySku, code);
        // Only up to five digits are tried as a PLU, so "12345" is looked up and "123456" is not.
        if (code.Length <= 5 && int.TryParse(code, out var plu) && snap.ByPlu.TryGetValue(plu, out var byPlu))
            return ForItem(byPlu, code);

        return LookupResult.NotFound;
    }

    /// <summary>Route an already-resolved catalog item (search result, quick tile) to the right status.</summary>
    public LookupResult ForItem(PosItem item, string? code = null)
    {
        // The variant check comes before the weighed check, so a weighed product that has variants
        // asks for a variant first.
        if (item.HasVariants && item.VariantId is null)
            return new LookupResult(LookupStatus.NeedsVariant, item, code, item.UnitCode, 1, 0, null);
        if (item.IsWeighed)
            return new LookupResult(LookupStatus.NeedsWeight, item, code, item.UnitCode, 1, item.Price, null);
        return new LookupResult(LookupStatus.Found, item, code, item.UnitCode, 1, item.Price, null);
    }

    /// <summary>Active variants of one product - backs the variant picker.</summary>
    public IReadOnlyList<PosItem> VariantsOf(int productId)
        => _snap.VariantsOf.GetValueOrDefault(productId) ?? [];

    /// <summary>
    /// Resolve (product, optional variant) to a priced catalog item. Used by
    /// manual search/quick-tile picks where the caller knows both ids; a null
    /// variant id always means the product's default item.
    /// </summary>
    public PosItem? Resolve(int productId, int? variantId)
        => variantId is { } vid
            ? _snap.Variants.GetValueOrDefault(vid)
            : _snap.Products.GetValueOrDefault(productId);

    /// <summary>Operator search by code, SKU or name. Barcode match first.</summary>
    public IReadOnlyList<PosItem> Search(string text, int take = 40)
    {
        // Trimmed here as well, so a whitespace-only query returns nothing without calling Lookup.
        text = text.Trim();
        if (text.Length == 0) return [];
        var results = new List<PosItem>();
        var direct = Lookup(text);
        if (direct.Item is not null) results.Add(direct.Item);

        foreach (var it in _snap.All)
        {
            // The limit counts the direct lookup hit, so at most take items are returned in total.
            if (results.Count >= take) break;
            // Skips an item already added, such as the direct lookup hit, so it does not appear
            // twice.
            if (results.Contains(it)) continue;
            if (it.NameAr.Contains(text, StringComparison.OrdinalIgnoreCase)
                || it.NameEn.Contains(text, StringComparison.OrdinalIgnoreCase)
                || it.Sku.StartsWith(text, StringComparison.OrdinalIgnoreCase))
                results.Add(it);
        }
        return results;
    }

    /// <summary>Items for the quick tile bar: weighed items plus by-count items with no barcode of their own.</summary>
    public IReadOnlyList<PosItem> QuickItems()
        => _snap.All.Where(i => i.IsWeighed || !i.HasBarcode)
            .OrderBy(i => i.CategoryId).ThenBy(i => i.NameAr).ToList();

    /// <summary>
    /// A null Price means the price is derived from the item price and Factor during Lookup.
    /// </summary>
    private sealed record BarcodeHit(int ProductId, int? VariantId, string UnitCode, decimal Factor, decimal? Price);

    private sealed class Snapshot
    {
        /// <summary>
        /// Barcode matching is ordinal and case-sensitive, while SKU matching below ignores case.
        /// </summary>
        public Dictionary<string, BarcodeHit> Barcodes { get; } = new(StringComparer.Ordinal);
        public Dictionary<string, PosItem> BySku { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<int, PosItem> ByPlu { get; } = [];
        public Dictionary<int, PosItem> Products { get; } = [];
        public Dictionary<int, PosItem> Variants { get; } = [];
        public Dictionary<int, List<PosItem>> VariantsOf { get; } = [];
        public List<PosItem> All { get; } = [];
        public string Signature { get; set; } = "";
    }

    private sealed class RowVersionComparer : IComparer<byte[]>
    {
        public int Compare(byte[]? x, byte[]? y)
        {
            // Bytes are compared in order up to the shorter length, e.g. {0,1} < {0,2}; a null
            // array counts as length 0.
            for (var i = 0; i < Math.Min(x?.Length ?? 0, y?.Length ?? 0); i++)
                if (x![i] != y![i]) return x[i].CompareTo(y[i]);
            // When one array is a prefix of the other, the shorter one sorts first.
            return (x?.Length ?? 0).CompareTo(y?.Length ?? 0);
        }
    }
}
