/*
 * Lists and saves the catalogue's categories, measurement units and tax rates, each save returning
 * a Result that carries either the saved Id or an error key. Every save method follows the same
 * order: check the session permission, validate the input, load or add the entity through a fresh
 * context, save, then record an audit entry and save again. Category saves load every category so
 * the parent chain can be walked in memory. The list methods use no-tracking queries and shape
 * rows directly.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Catalog;

namespace IxneMex.Application.Catalog;

/// <summary>Maintains the product catalogue: categories, measurement units and tax rates — with their
/// integrity rules (categories cannot form a cycle; a unit in use cannot change whether it allows decimals).</summary>
public sealed partial class CatalogService(IAppDbContextFactory factory, ISessionContext session, AuditService audit)
{
    /// <summary>
    /// Accepts only '#' followed by six hex digits in either case, such as "#1a2B3c"; the save then
    /// stores it upper-cased.
    /// </summary>
    [GeneratedRegex(@"^#[0-9A-Fa-f]{6}$")] private static partial Regex HexColor();
    /// <summary>
    /// Applied after trimming and upper-casing, so " kg " becomes "KG" and passes, while an empty
    /// or eleven-character code fails.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9_-]{1,10}$")] private static partial Regex UnitCode();

    /// <summary>All categories flattened as a depth-first tree, each carrying the number of products assigned to it.</summary>
    public async Task<IReadOnlyList<CategoryRow>> CategoriesAsync(bool includeInactive = true)
    {
        await using var db = factory.Create();
        var all = await db.Categories.AsNoTracking().ToListAsync();
        // Categories with no products are missing from this dictionary and get a count of 0
        // through GetValueOrDefault below.
        var counts = await db.Products.Where(p => p.CategoryId != null)
            .GroupBy(p => p.CategoryId!.Value).Select(g => new { g.Key, Count = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.Count);
        var result = new List<CategoryRow>();
        void Walk(int? parent, int depth)
        {
            // Siblings are ordered by SortOrder and then by Arabic name. An inactive category is
            // left out when includeInactive is false, but its children are still walked and listed
            // at their own depth.
            foreach (var c in all.Where(c => c.ParentId == parent).OrderBy(c => c.SortOrder).ThenBy(c => c.NameAr))
            {
                if (includeInactive || c.IsActive) result.Add(new CategoryRow(c.Id, c.ParentId, c.NameAr, c.NameEn, c.Color, c.SortOrder, c.IsActive, depth, counts.GetValueOrDefault(c.Id)));
                // Recursion stops below depth 10, so categories at depths 0 to 10 are listed and
                // anything deeper is omitted.
                if (depth < 10) Walk(c.Id, depth + 1);
            }
        }
        Walk(null, 0);
        return result;
    }

    public async Task<Result<int>> SaveCategoryAsync(CategoryInput input)
    {
        if (!session.Has("products.manage")) return Result<int>.Fail("err.permission");
        if (string.IsNullOrWhiteSpace(input.NameAr) && string.IsNullOrWhiteSpace(input.NameEn)) return Result<int>.Fail("err.name.required");
        if (!HexColor().IsMatch(input.Color ?? "")) return Result<int>.Fail("err.category.color");
        await using var db = factory.Create();
        var all = await db.Categories.ToListAsync();
        Category? cat = null;
        if (input.Id is int id) { cat = all.FirstOrDefault(c => c.Id == id); if (cat is null) return Result<int>.Fail("err.notFound"); }
        if (input.ParentId is int parentId)
        {
            if (all.All(c => c.Id != parentId)) return Result<int>.Fail("err.notFound");
            // Walks up from the requested parent to the root. If the chain reaches the category
            // being edited, the save fails. For example, if A is the parent of B, setting A's
            // parent to B visits B and then A, which matches A's Id. Choosing itself as parent
            // fails on the first step.
            for (int? p = parentId; p is not null; p = all.First(c => c.Id == p).ParentId)
                if (p == input.Id) return Result<int>.Fail("err.category.cycle");
        }
        // A new entity is added only after all validation has passed, so a failed check leaves the
        // context unchanged.
        cat ??= db.Categories.Add(new Category()).Entity;
        cat.ParentId = input.ParentId; cat.NameAr = input.NameAr.Trim(); cat.NameEn = (input.NameEn ?? "").Trim();
        cat.Color = input.Color.ToUpperInvariant(); cat.SortOrder = input.SortOrder; cat.IsActive = input.IsActive;
        // The first save assigns the generated Id, which the audit entry needs for a new row. The
        // second save writes that audit entry.
        await db.SaveChangesAsync();
        // The audit label falls back to the English name when the trimmed Arabic name is empty.
        audit.Add(db, "category.saved", "Category", cat.Id.ToString(), cat.NameAr.Length > 0 ? cat.NameAr : cat.NameEn);
        await db.SaveChangesAsync();
        return Result<int>.Success(cat.Id);
    }

    public async Task<IReadOnlyList<UnitRow>> UnitsAsync()
    {
        await using var db = factory.Create();
        return await db.Units.AsNoTracking().OrderBy(u => u.Id).Select(u => new UnitRow(u.Id, u.Code, u.NameAr, u.NameEn, u.AllowsDecimal, u.IsSystem)).ToListAsync();
    }

    public async Task<Result<int>> SaveUnitAsync(UnitInput input)
    {
        if (!session.Has("products.manage")) return Result<int>.Fail("err.permission");
        var code = (input.Code ?? "").Trim().ToUpperInvariant();
        if (!UnitCode().IsMatch(code)) return Result<int>.Fail("err.unit.code");
        if (string.IsNullOrWhiteSpace(input.NameAr) && string.IsNullOrWhiteSpace(input.NameEn)) return Result<int>.Fail("err.name.required");
        await using var db = factory.Create();
        // The current unit is excluded from the duplicate check. For a new unit, every existing
        // unit counts.
        if (await db.Units.AnyAsync(u => u.Code == code && u.Id != input.Id)) return Result<int>.Fail("err.unit.exists");
        Unit unit;
        if (input.Id is int id)
        {
            // An unknown Id throws instead of returning a failure Result.
            unit = await db.Units.FirstOrDefaultAsync(u => u.Id == id) ?? throw new InvalidOperationException("unit");
            // System units can be renamed, but their code and decimal flag are fixed.
            if (unit.IsSystem && (unit.Code != code || unit.AllowsDecimal != input.AllowsDecimal)) return Result<int>.Fail("err.unit.system");
            // The decimal flag cannot change while any product refers to this unit.
            if (unit.AllowsDecimal != input.AllowsDecimal && await db.Products.AnyAsync(p => p.UnitId == id)) return Result<int>.Fail("err.unit.inUse");
        }
        else unit = db.Units.Add(new Unit()).Entity;
        unit.Code = code; unit.NameAr = input.NameAr.Trim(); unit.NameEn = input.NameEn.Trim(); unit.AllowsDecimal = input.AllowsDecimal;
        await db.SaveChangesAsync();
        audit.Add(db, "unit.saved", "Unit", unit.Id.ToString(), code);
        await db.SaveChangesAsync();
        return Result<int>.Success(unit.Id);
    }

    public async Task<IReadOnlyList<TaxRow>> TaxRatesAsync()
    {
        await using var db = factory.Create();
        return await db.TaxRates.AsNoTracking().OrderBy(t => t.Id).Select(t => new TaxRow(t.Id, t.NameAr, t.NameEn, t.Percent, t.IsInclusive, t.IsActive)).ToListAsync();
    }

    public async Task<Result<int>> SaveTaxAsync(TaxInput input)
    {
        if (!session.Has("settings.manage")) return Result<int>.Fail("err.permission");
        if (string.IsNullOrWhiteSpace(input.NameAr) && string.IsNullOrWhiteSpace(input.NameEn)) return Result<int>.Fail("err.name.required");
        // The range is inclusive: 0 and 100 pass, while -1 and 100.5 fail.
        if (input.Percent is < 0 or > 100) return Result<int>.Fail("err.tax.percent");
        await using var db = factory.Create();
        TaxRate tax;
        if (input.Id is int id)
        {
            tax = await db.TaxRates.FirstOrDefaultAsync(t => t.Id == id) ?? throw new InvalidOperationException("tax");
        }
        else tax = db.TaxRates.Add(new TaxRate()).Entity;
        tax.NameAr = input.NameAr.Trim(); tax.NameEn = input.NameEn.Trim(); tax.Percent = input.Percent; tax.IsInclusive = input.IsInclusive; tax.IsActive = input.IsActive;
        await db.SaveChangesAsync();
        // The audit detail is the percentage text, such as "15%".
        audit.Add(db, "tax.saved", "TaxRate", tax.Id.ToString(), $"{tax.Percent}%");
        await db.SaveChangesAsync();
        return Result<int>.Success(tax.Id);
    }
}
