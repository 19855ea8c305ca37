/*
 * Serves the store catalog: filtered product search, loading one product as an editable input,
 * validating and saving that input with its variants and barcodes, issuing internal barcodes, and
 * keeping one image per product. Each public method creates and disposes its own context from the
 * factory, so no tracked entities are shared between calls. Writes check the "products.manage"
 * permission first. SaveAsync runs ValidateAsync before changing any entity, then saves variants
 * before barcodes, because barcodes refer to variants by SKU and new variants need ids first.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Catalog;

namespace IxneMex.Application.Catalog;

/// <summary>
/// The session answers permission checks, the clock stamps creation time, and the audit service
/// records each save.
/// </summary>
public sealed class ProductService(IAppDbContextFactory factory, ISessionContext session,
    AuditService audit, IClock clock)
{
    public async Task<IReadOnlyList<ProductRow>> SearchAsync(ProductQuery q)
    {
        await using var db = factory.Create();
        var query = db.Products.AsNoTracking();
        if (q.ActiveOnly) query = query.Where(p => p.IsActive);   // LowStockOnly لا تتجاهل IsActive عمداً

        // Matches the chosen category and its direct children only, because only rows with
        // ParentId == cat are loaded. For example, category 3 with children 7 and 9 matches
        // products in 3, 7 or 9.
        if (q.CategoryId is { } cat)
        {
            // The child ids are loaded into a list first so that Contains can be translated into
            // an IN list inside the product query.
            var children = await db.Categories.Where(c => c.ParentId == cat).Select(c => c.Id).ToListAsync();
            query = query.Where(p => p.CategoryId == cat || (p.CategoryId != null && children.Contains(p.CategoryId.Value)));
        }

        var text = q.Text?.Trim();
        if (!string.IsNullOrEmpty(text))
        {
            // These two stay unexecuted queries and run as subqueries. Barcode code and variant
            // SKU must match exactly, names match anywhere and the product SKU matches by prefix.
            var byBarcode = db.ProductBarcodes.Where(b => b.Code == text).Select(b => b.ProductId);
            var byVariant = db.ProductVariants.Where(v => v.Sku == text).Select(v => v.ProductId);
            query = query.Where(p => p.NameAr.Contains(text) || p.NameEn.Contains(text) ||
                p.Sku.StartsWith(text) || byBarcode.Contains(p.Id) || byVariant.Contains(p.Id));
        }

        // Low stock is judged only after loading, through ProductRow.IsLow. So up to 5000 products
        // are read in name order, filtered in memory, then cut to q.Take. OnHand sums every
        // balance row of the product.
        var list = await query.OrderBy(p => p.NameAr).Take(q.LowStockOnly ? 5000 : q.Take)
            .Select(p => new
            {
                p.Id, p.NameAr, p.NameEn, p.Sku, CatAr = p.Category != null ? p.Category.NameAr : null,
                CatEn = p.Category != null ? p.Category.NameEn : null,
                CatColor = p.Category != null ? p.Category.Color : null,
                UnitCode = p.Unit.Code, p.Price, p.Cost,
                OnHand = db.StockBalances.Where(s => s.ProductId == p.Id).Sum(s => s.OnHand),
                p.MinStock, p.IsActive, p.Tracking, p.IsWeighed, Variants = p.Variants.Count,
                p.TrackStock
            }).ToListAsync();

        var rows = list.Select(p => new ProductRow(p.Id, p.NameAr, p.NameEn, p.Sku, p.CatAr, p.CatEn,
            p.CatColor, p.UnitCode, p.Price, p.Cost, p.OnHand, p.MinStock, p.IsActive, p.Tracking,
            p.IsWeighed, p.Variants, p.TrackStock)).ToList();
        return q.LowStockOnly ? [.. rows.Where(r => r.IsLow).Take(q.Take)] : rows;
    }

    /// <summary>
    /// Returns null for an unknown id. Otherwise it maps the entity back into the same ProductInput
    /// shape that SaveAsync accepts, so an edit form can round-trip.
    /// </summary>
    public async Task<ProductDetails?> GetAsync(int id)
    {
        await using var db = factory.Create();
        var p = await db.Products.AsNoTracking().Include(x => x.Variants).Include(x => x.Barcodes)
            .FirstOrDefaultAsync(x => x.Id == id);
        if (p is null) return null;

        // Barcodes store a VariantId while the input names variants by SKU, so this map translates
        // each id back to its SKU.
        var variantSku = p.Variants.ToDictionary(v => v.Id, v => v.Sku);
        var input = new ProductInput(p.Id, p.NameAr, p.NameEn, p.Sku, p.CategoryId, p.UnitId, p.TaxRateId,
            p.Cost, p.Price, p.MinStock, p.Tracking, p.IsWeighed, p.Plu, p.WarrantyMonths, p.TrackStock, p.IsActive,
            [.. p.Variants.OrderBy(v => v.Id).Select(v => new VariantInput(v.Id, v.Size, v.Color, v.Model, v.Sku, v.Price, v.IsActive))],
            [.. p.Barcodes.OrderBy(b => b.Id).Select(b => new BarcodeInput(b.Code,
                b.VariantId is { } vid ? variantSku[vid] : null, b.UnitId, b.Factor, b.Price))],
            p.SupplierId);
        // hasMovements tells the caller whether key fields are locked, using the same movement check
        // that SaveAsync applies.
        var hasMovements = await db.StockMovements.AnyAsync(m => m.ProductId == id);
        var hasImage = await db.ProductImages.AnyAsync(i => i.ProductId == id);
        return new ProductDetails(input, hasMovements, hasImage);
    }

    public async Task<Result<int>> SaveAsync(ProductInput input)
    {
        if (!session.Has("products.manage")) return Result<int>.Fail("err.permission");

        await using var db = factory.Create();
        var check = await ValidateAsync(db, input);
        if (!check.Ok) return Result<int>.Fail(check.ErrorKey);

        // A null Id creates a product. Otherwise the product is loaded with its variants and
        // barcodes tracked, and FirstAsync throws if no product has that id.
        bool creating = input.Id is null;
        Product product = creating
            ? db.Products.Add(new Product { CreatedAtUtc = clock.UtcNow }).Entity
            : await db.Products.Include(p => p.Variants).Include(p => p.Barcodes).FirstAsync(p => p.Id == input.Id);

        // الكمية تتحرك بالمستندات فقط — قفل الحقول المفتاحية بعد أول حركة
        if (!creating)
        {
            // Rejects variant ids that do not belong to this product. Without this check, the
            // First lookup in the variant loop would throw.
            if (input.Variants.Any(v => v.Id is { } vid && product.Variants.All(x => x.Id != vid)))
                return Result<int>.Fail("err.notFound");
            // Once any movement exists for the product, only tracking type, unit and TrackStock
            // are frozen; names, prices and the rest stay editable.
            var keysChanged = product.Tracking != input.Tracking || product.UnitId != input.UnitId
                || product.TrackStock != input.TrackStock;   // طبيعة تتبع المخزون = كمية تقديرية + جرد ينتج فروقات وهمية
            if (keysChanged && await db.StockMovements.AnyAsync(m => m.ProductId == product.Id))
                return Result<int>.Fail("err.product.locked");
        }

        product.NameAr = input.NameAr.Trim(); product.NameEn = input.NameEn.Trim(); product.Sku = input.Sku.Trim();
        product.CategoryId = input.CategoryId; product.UnitId = input.UnitId; product.TaxRateId = input.TaxRateId;
        product.Cost = input.Cost; product.Price = input.Price; product.MinStock = input.MinStock;
        product.Tracking = input.Tracking; product.IsWeighed = input.IsWeighed;
        // PLU is kept only for weighed products, and a warranty of zero or less is stored as null.
        product.Plu = input.IsWeighed ? input.Plu : null;
        product.WarrantyMonths = input.WarrantyMonths is > 0 ? input.WarrantyMonths : null;
        product.TrackStock = input.TrackStock;
        product.IsActive = input.IsActive;
        product.SupplierId = input.SupplierId;

        // Variants missing from the input are deleted unless a movement references them. ToList
        // snapshots the set so it can be removed from inside the loop. An early return here leaves
        // nothing persisted, because no save has happened yet.
        foreach (var gone in product.Variants.Where(v => input.Variants.All(i => i.Id != v.Id)).ToList())
        {
            if (await db.StockMovements.AnyAsync(m => m.VariantId == gone.Id)) return Result<int>.Fail("err.variant.inUse");
            // The removed variant's barcodes go first so that no barcode points at a deleted
            // variant.
            product.Barcodes.RemoveAll(b => b.VariantId == gone.Id);
            product.Variants.Remove(gone);
        }
        foreach (var v in input.Variants)
        {
            var vid = v.Id;
            // An input variant with an id edits the existing variant; one with a null id is added
            // as new.
            var entry = vid is not null ? product.Variants.First(x => x.Id == vid) : null;
            if (entry is null) { entry = new ProductVariant(); product.Variants.Add(entry); }
            entry.Size = v.Size.Trim(); entry.Color = v.Color.Trim(); entry.Model = v.Model.Trim(); entry.Sku = v.Sku.Trim();
            entry.Price = v.Price;
            entry.IsActive = v.IsActive;
        }
        // Barcodes are always replaced wholesale by the input list rather than merged. The saves
        // below commit together, so a failed later save leaves the old barcodes and fields in place.
        product.Barcodes.Clear();
        await using var tx = await db.Database.BeginTransactionAsync();
        await db.SaveChangesAsync();   // توليد IDs للمتغيرات الجديدة

        // Each VariantSku is resolved against the now-saved variants by trimmed, exact SKU.
        // Validation already guaranteed that such a variant exists.
        foreach (var b in input.Barcodes)
            product.Barcodes.Add(new ProductBarcode
            {
                Code = b.Code.Trim(),
                VariantId = b.VariantSku is { Length: > 0 } vs ? product.Variants.First(v => v.Sku == vs.Trim()).Id : null,
                UnitId = b.UnitId, Factor = b.Factor, Price = b.Price
            });
        await db.SaveChangesAsync();

        // product.Id is real here even for a new product, because the earlier saves assigned it.
        // Example detail: "AB12 <name> price=5.50".
        audit.Add(db, creating ? "product.created" : "product.updated", "Product", product.Id.ToString(),
            $"{product.Sku} {product.NameAr} price={product.Price}");
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return Result<int>.Success(product.Id);
    }

    /// <summary>
    /// Returns the error key of the first rule that fails, so rule order decides which error the
    /// user sees.
    /// </summary>
    private static async Task<Result> ValidateAsync(IAppDbContext db, ProductInput p)
    {
        if (string.IsNullOrWhiteSpace(p.NameAr) && string.IsNullOrWhiteSpace(p.NameEn))
            return Result.Fail("err.name.required");
        var sku = (p.Sku ?? "").Trim();
        // SKU must be 1 to 40 characters with no spaces, so "AB 12" or an empty value fails.
        if (sku.Length is > 40 or 0 || sku.Contains(' ')) return Result.Fail("err.product.sku");
        if (p.Price < 0 || p.Cost < 0 || p.MinStock < 0) return Result.Fail("err.product.negative");

        var unit = await db.Units.AsNoTracking().FirstOrDefaultAsync(u => u.Id == p.UnitId);
        if (unit is null) return Result.Fail("err.product.unit");
        if (p.CategoryId is { } c && !await db.Categories.AnyAsync(x => x.Id == c)) return Result.Fail("err.notFound");
        if (p.TaxRateId is { } t && !await db.TaxRates.AnyAsync(x => x.Id == t)) return Result.Fail("err.notFound");
        if (p.SupplierId is { } sup && !await db.Suppliers.AnyAsync(x => x.Id == sup)) return Result.Fail("err.notFound");

        // A weighed product needs a unit that allows decimals and a PLU from 1 to 99999 that no
        // other product uses.
        if (p.IsWeighed)
        {
            if (!unit.AllowsDecimal) return Result.Fail("err.product.weighedUnit");
            if (p.Plu is not (>= 1 and <= 99999)) return Result.Fail("err.product.plu");
            if (await db.Products.AnyAsync(x => x.Plu == p.Plu && x.Id != p.Id)) return Result.Fail("err.product.pluExists");
        }
        // Serial tracking needs a whole-number, non-weighed unit, and any tracking at all requires
        // TrackStock.
        if (p.Tracking == TrackingType.Serial && (unit.AllowsDecimal || p.IsWeighed)) return Result.Fail("err.product.serialUnit");
        if (p.Tracking != TrackingType.None && !p.TrackStock) return Result.Fail("err.product.trackingNeedsStock");
        if (p.WarrantyMonths is { } wm && (wm < 0 || wm > 240)) return Result.Fail("err.product.warranty");

        // The product SKU and the variant SKUs must be distinct from each other, ignoring case,
        // and unused by any other product or by another product's variant.
        var skus = new List<string> { sku };
        foreach (var v in p.Variants)
        {
            var vsku = (v.Sku ?? "").Trim();
            if (vsku.Length is > 40 or 0 || vsku.Contains(' ')) return Result.Fail("err.variant.sku");
            if (string.IsNullOrWhiteSpace(v.Size) && string.IsNullOrWhiteSpace(v.Color) && string.IsNullOrWhiteSpace(v.Model))
                return Result.Fail("err.variant.empty");
            if (v.Price is < 0) return Result.Fail("err.product.negative");
            skus.Add(vsku);
        }
        if (skus.Distinct(StringComparer.OrdinalIgnoreCase).Count() != skus.Count) return Result.Fail("err.product.skuExists");
        if (await db.Products.AnyAsync(x => skus.Contains(x.Sku) && x.Id != p.Id) ||
            await db.ProductVariants.AnyAsync(v => skus.Contains(v.Sku) && v.ProductId != p.Id))
            return Result.Fail("err.product.skuExists");

        // Codes must pass Barcodes.IsValid and be unique within the input. Factor must be positive
        // and whole unless the product's unit allows decimals, so 2.5 fails for a whole-number
        // unit.
        var codes = new HashSet<string>(StringComparer.Ordinal);
        var unitIds = new HashSet<int>();
        foreach (var b in p.Barcodes)
        {
            var code = (b.Code ?? "").Trim();
            if (!Barcodes.IsValid(code)) return Result.Fail("err.barcode.invalid");
            if (!codes.Add(code)) return Result.Fail("err.barcode.exists");
            if (b.Factor <= 0 || (!unit.AllowsDecimal && b.Factor != decimal.Truncate(b.Factor))) return Result.Fail("err.barcode.factor");
            if (b.Price is < 0) return Result.Fail("err.product.negative");
            if (b.VariantSku is { Length: > 0 } vs && p.Variants.All(v => !string.Equals(v.Sku.Trim(), vs.Trim(), StringComparison.Ordinal)))
                return Result.Fail("err.barcode.variant");
            unitIds.Add(b.UnitId);
        }
        // Every distinct unit id named by a barcode must exist: the count found must equal the
        // size of the set.
        if (unitIds.Count > 0 && await db.Units.CountAsync(u => unitIds.Contains(u.Id)) != unitIds.Count) return Result.Fail("err.product.unit");
        var codeList = codes.ToList();
        // Only codes held by other products are rejected; this product's own codes are fine
        // because its barcodes are rebuilt on save.
        if (codeList.Count > 0 && await db.ProductBarcodes.AnyAsync(b => codeList.Contains(b.Code) && b.ProductId != p.Id))
            return Result.Fail("err.barcode.exists");

        return Result.Success;
    }

    /// <summary>
    /// Hands out the next free internal code from the counter setting, inside a serializable
    /// transaction so that concurrent callers do not read the same counter. Example: the stored
    /// value is 41, the code for 41 exists and the code for 42 is free, so it returns the code for
    /// 42 and stores 43. A missing or unparsable value starts at 1. The code is only reserved by
    /// the counter, not attached to any product.
    /// </summary>
    public async Task<string> NextInternalBarcodeAsync()
    {
        await using var db = factory.Create();
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable);
        var setting = await db.Settings.FirstOrDefaultAsync(s => s.Key == "catalog.barcode.next");
        long next = setting is not null && long.TryParse(setting.Value, out var n) ? n : 1;
        string code;
        do
        {
            code = Barcodes.Internal(next++);
        } while (await db.ProductBarcodes.AnyAsync(b => b.Code == code));

        if (setting is null)
            db.Settings.Add(new Domain.Platform.AppSetting { Key = "catalog.barcode.next", Value = next.ToString() });
        else setting.Value = next.ToString();
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return code;
    }

    /// <summary>
    /// Returns null when the product has no image.
    /// </summary>
    public async Task<byte[]?> GetImageAsync(int productId)
    {
        await using var db = factory.Create();
        return await db.ProductImages.Where(i => i.ProductId == productId).Select(i => i.Data)
            .FirstOrDefaultAsync();
    }

    /// <summary>
    /// 400 × 1024 = 409,600 bytes.
    /// </summary>
    public const int MaxImageBytes = 400 * 1024;

    /// <summary>
    /// Null data removes the image; otherwise the image row is inserted or its bytes replaced,
    /// keeping at most one row per product.
    /// </summary>
    public async Task<Result> SetImageAsync(int productId, byte[]? data)
    {
        if (!session.Has("products.manage")) return Result.Fail("err.permission");
        if (data is { Length: > MaxImageBytes }) return Result.Fail("err.image.size");
        await using var db = factory.Create();
        if (!await db.Products.AnyAsync(p => p.Id == productId)) return Result.Fail("err.notFound");
        var current = await db.ProductImages.FirstOrDefaultAsync(i => i.ProductId == productId);
        if (data is null)
        {
            if (current is not null) db.ProductImages.Remove(current);
        }
        else if (current is null)
            db.ProductImages.Add(new ProductImage { ProductId = productId, Data = data });
        else current.Data = data;
        await db.SaveChangesAsync();
        return Result.Success;
    }
}
