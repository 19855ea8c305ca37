/*
 * Manages stock counts through their lifecycle. StartAsync reads active, stock-tracked products
 * and their balances inside one serializable transaction, snapshots each balance as a line's
 * Expected quantity, and numbers the count from a settings counter. SetCountedAsync then records
 * counted quantities one line at a time. PostAsync turns the counted lines into stock movements
 * through StockLedger, and CancelAsync closes the count without moving stock. Every public method
 * opens its own context from the factory, and the Draft status gates all changes after the count
 * is created.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Catalog;
using IxneMex.Domain.Inventory;
using IxneMex.Domain.Platform;

namespace IxneMex.Application.Inventory;

public sealed class StockCountService(IAppDbContextFactory factory, ISessionContext session,
    AuditService audit, StockLedger ledger, IClock clock)
{
    private readonly IAppDbContextFactory _factory = factory;
    private readonly ISessionContext _session = session;
    private readonly AuditService _audit = audit;
    private readonly StockLedger _ledger = ledger;
    private readonly IClock _clock = clock;

    /// <summary>Create a count over the current catalogue state. The expected numbers are a
    /// snapshot of what was in the system at this moment; later movements are not blocked,
    /// the difference is recomputed against the live balance when the count is posted.</summary>
    public async Task<Result<int>> StartAsync(int? categoryId, string? note)
    {
        if (!_session.Has("stock.adjust"))
            return Result<int>.Fail("err.permission");

        await using var db = _factory.Create();
        // Serializable isolation covers the read and increment of the "stock.count.next" setting,
        // so two concurrent starts cannot both commit the same count number.
        await using var tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable);

        // The chosen category and its direct subcategories. Serial products are left out: their
        // stock is their serial numbers, which a count sheet does not list.
        var q = db.Products.Where(p => p.IsActive && p.TrackStock && p.Tracking != TrackingType.Serial);
        if (categoryId != null)
        {
            var cat = categoryId.Value;
            // Only one level down is included: with cat 5, a product in category 12 whose parent
            // is 5 is counted, but one in category 20 whose parent is 12 is not.
            q = q.Where(p => p.CategoryId == cat
                || db.Categories.Any(c => c.Id == p.CategoryId && c.ParentId == cat));
        }
        var products = await q.Include(p => p.Variants).OrderBy(p => p.NameAr).ToListAsync();
        // Returning here disposes the transaction without a commit, so nothing is written.
        if (products.Count == 0)
            return Result<int>.Fail("err.count.empty");

        var ids = products.Select(p => p.Id).ToList();
        // Balances for all chosen products are loaded in one query and matched in memory below.
        var balances = await db.StockBalances.Where(b => ids.Contains(b.ProductId)).ToListAsync();

        var count = new StockCount
        {
            CategoryId = categoryId,
            Note = note?.Trim(),
            CreatedAtUtc = _clock.UtcNow,
            CreatedBy = _session.User?.UserName ?? ""
        };
        foreach (var p in products)
        {
            // Yields the active variant ids, or a single null when there are none. A product
            // without variants gives [null] and gets one product-level line. With variant 3 active
            // and variant 4 inactive, the result is [3].
            var vids = p.Variants.Where(v => v.IsActive).Select(v => (int?)v.Id).DefaultIfEmpty((int?)null).ToList();
            // A product whose variants are all inactive has nothing to count.
            if (p.Variants.Count > 0 && vids.All(v => v == null)) continue;

            foreach (var vid in vids)
            {
                // Batch lines exist only for batches with a nonzero (possibly negative) balance,
                // so a batch product with no stock contributes no lines at all.
                if (p.Tracking == TrackingType.Batch)
                {
                    // One line per batch that still holds stock.
                    foreach (var b in balances.Where(b => b.ProductId == p.Id && b.VariantId == vid && b.BatchId != null && b.OnHand != 0))
                        count.Lines.Add(new StockCountLine { ProductId = p.Id, VariantId = vid,
                            BatchId = b.BatchId, Expected = b.OnHand });
                }
                else
                {
                    // A missing balance row means zero is expected, and the line is still created
                    // so the shelf can be counted.
                    var expected = balances.FirstOrDefault(b => b.ProductId == p.Id
                        && b.VariantId == vid && b.BatchId == null)?.OnHand ?? 0m;
                    count.Lines.Add(new StockCountLine { ProductId = p.Id, VariantId = vid,
                        Expected = expected });
                }
            }
        }
        // Can happen when every candidate is a batch product with no stock on hand.
        if (count.Lines.Count == 0)
            return Result<int>.Fail("err.count.empty");

        // The next count number is kept in the settings and consumed here.
        var seq = await db.Settings.FirstOrDefaultAsync(s => s.Key == "stock.count.next");
        // A missing or non-numeric setting restarts at 1. For a stored "41", the count is
        // CNT-000041 and "42" is written back; past 999999 the number simply grows wider.
        var next = seq != null && int.TryParse(seq.Value, out var n) ? n : 1;
        count.Number = $"CNT-{next:000000}";
        if (seq == null) db.Settings.Add(new AppSetting { Key = "stock.count.next", Value = (next + 1).ToString() });
        else seq.Value = (next + 1).ToString();

        db.StockCounts.Add(count);
        // Both saves run inside the transaction, so the count, its lines, the counter and the
        // audit entry persist only when the commit succeeds.
        await db.SaveChangesAsync();
        _audit.Add(db, "count.started", "StockCount", count.Number, $"{count.Lines.Count} lines");
        await db.SaveChangesAsync();
        await tx.CommitAsync();
        return Result<int>.Success(count.Id);
    }

    public async Task<IReadOnlyList<CountRow>> ListAsync()
    {
        await using var db = _factory.Create();
        // Newest first and capped at 200. The category names come back null when the count has no
        // category. The last two values are the total lines and the lines that already have a
        // counted quantity.
        return await db.StockCounts.AsNoTracking().OrderByDescending(c => c.Id)
            .Select(c => new CountRow(c.Id, c.Number, c.Status,
                db.Categories.Where(x => x.Id == c.CategoryId).Select(x => x.NameAr).FirstOrDefault(),
                db.Categories.Where(x => x.Id == c.CategoryId).Select(x => x.NameEn).FirstOrDefault(),
                c.Note, c.CreatedAtUtc, c.CreatedBy, c.ClosedAtUtc,
                c.Lines.Count, c.Lines.Count(l => l.Counted != null)))
            .Take(200).ToListAsync();
    }

    public async Task<IReadOnlyList<CountLineRow>> LinesAsync(int countId)
    {
        await using var db = _factory.Create();
        // The product join is inner, while the variant and batch joins are left joins, so
        // product-level and non-batch lines still appear with nulls.
        var rows = await (from l in db.StockCountLines
                          where l.CountId == countId
                          join p in db.Products on l.ProductId equals p.Id
                          join v in db.ProductVariants on l.VariantId equals v.Id into vj
                          from v in vj.DefaultIfEmpty()
                          join b in db.Batches on l.BatchId equals b.Id into bj
                          from b in bj.DefaultIfEmpty()
                          orderby p.NameAr, l.Id
                          select new { l, p.NameAr, p.NameEn, Sku = p.Sku,
                              v, BatchNo = (string?)b.BatchNo,
                              AllowsDecimal = p.Unit.AllowsDecimal })
                         .ToListAsync();
        // The variant label is built in memory after the query because VariantText is a C# method.
        return rows.Select(r => new CountLineRow(r.l.Id, r.NameAr, r.NameEn, r.Sku,
            r.v == null ? null : InventoryService.VariantText(r.v.Size, r.v.Color, r.v.Model),
            r.BatchNo, r.l.Expected, r.l.Counted, r.l.PostedDifference, r.AllowsDecimal)).ToList();
    }

    /// <summary>Null clears the entry. Allowed only while the count is still a draft.</summary>
    public async Task<Result> SetCountedAsync(int lineId, decimal? counted)
    {
        if (!_session.Has("stock.adjust"))
            return Result.Fail("err.permission");
        // Negative quantities are rejected, while null passes through and clears the entry.
        if (counted is < 0) return Result.Fail("err.stock.qty");
        await using var db = _factory.Create();
        var line = await db.StockCountLines.FirstOrDefaultAsync(l => l.Id == lineId);
        if (line == null) return Result.Fail("err.notFound");
        // FirstAsync assumes the parent count row exists for any stored line.
        var status = await db.StockCounts.Where(c => c.Id == line.CountId).Select(c => c.Status).FirstAsync();
        if (status != CountStatus.Draft) return Result.Fail("err.count.closed");
        // The unit lookup runs only for fractional values: 2.5 differs from Truncate(2.5)=2 and
        // requires AllowsDecimal, while 3.0 equals its truncation and needs no lookup.
        if (counted != null && counted != decimal.Truncate(counted.Value)
            && !await db.Products.Where(p => p.Id == line.ProductId).Select(p => p.Unit.AllowsDecimal).FirstAsync())
            return Result.Fail("err.stock.wholeUnits");
        line.Counted = counted;
        await db.SaveChangesAsync();
        return Result.Success;
    }

    public async Task<Result> PostAsync(int countId)
    {
        if (!_session.Has("stock.adjust"))
            return Result.Fail("err.permission");
        // Inside this body, rule failures are signalled by throwing StockRuleException with an
        // error code rather than by returning a Result.
        return await StockLedger.RunAsync(_factory, async db =>
        {
            var count = await db.StockCounts.Include(c => c.Lines).FirstOrDefaultAsync(c => c.Id == countId)
                ?? throw new StockRuleException("err.notFound");
            if (count.Status != CountStatus.Draft) throw new StockRuleException("err.count.closed");
            // At least one line must be counted. Uncounted lines are skipped below and keep a null
            // PostedDifference.
            if (count.Lines.All(l => l.Counted == null)) throw new StockRuleException("err.count.nothingCounted");

            // Costs are keyed by product id. The lookup in the posting call expects every line's
            // product to be present here.
            var costs = await db.Products.Where(p => count.Lines.Select(l => l.ProductId).Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Cost);
            var posted = 0;
            foreach (var line in count.Lines.Where(l => l.Counted != null))
            {
                var expected = await db.StockBalances.Where(b => b.ProductId == line.ProductId
                    && b.VariantId == line.VariantId && b.BatchId == line.BatchId)
                    .Select(b => (decimal?)b.OnHand).FirstOrDefaultAsync() ?? 0m;
                // Recomputed rather than trusted: a movement posted after this count was
                // drafted is now part of what's on the shelf, and the count quantity
                // applies to that, not to what was there when the slip was printed.
                var diff = line.Counted!.Value - expected;
                // Example: Expected was 10 at drafting, 2 were sold afterwards, and 7 are counted;
                // the live balance is 8, so the difference is -1. Zero differences are stored too,
                // so those lines show 0 rather than null.
                line.PostedDifference = diff;
                if (diff == 0) continue;
                // The signed difference is posted as a Count movement at the product's current
                // cost, with the count's note and number attached; a negative value lowers stock.
                await _ledger.PostAsync(db, line.ProductId, line.VariantId, line.BatchId,
                    null, diff, MovementType.Count, costs[line.ProductId], count.Note, count.Number, false);
                // Only nonzero differences are tallied for the audit text.
                posted++;
            }
            // Once the status is Posted, SetCountedAsync, PostAsync and CancelAsync all refuse
            // this count, because each of them requires Draft.
            count.Status = CountStatus.Posted;
            count.ClosedAtUtc = _clock.UtcNow;
            count.ClosedBy = _session.User?.UserName;
            _audit.Add(db, "count.posted", "StockCount", count.Number, $"{posted} differences");
        });
    }

    public async Task<Result> CancelAsync(int countId)
    {
        if (!_session.Has("stock.adjust"))
            return Result.Fail("err.permission");
        await using var db = _factory.Create();
        var count = await db.StockCounts.FirstOrDefaultAsync(c => c.Id == countId);
        if (count == null) return Result.Fail("err.notFound");
        // Only drafts can be cancelled, so a posted count's movements are never reversed here. The
        // lines are left as they are.
        if (count.Status != CountStatus.Draft) return Result.Fail("err.count.closed");
        count.Status = CountStatus.Cancelled;
        count.ClosedAtUtc = _clock.UtcNow;
        count.ClosedBy = _session.User?.UserName;
        // The audit entry is added before the save, so the status change and the audit entry are
        // written by the same SaveChanges call.
        _audit.Add(db, "count.cancelled", "StockCount", count.Number);
        await db.SaveChangesAsync();
        return Result.Success;
    }
}
