/*
 * Keeps the stock ledger in step with manual receipts and issues, and reads balances, movements,
 * valuation, alerts and picker lists back from the same tables. AdjustAsync checks the request
 * before opening a context, then inside StockLedger.RunAsync resolves the product, its variant or
 * batch, and its cost. It then writes either one movement per serial number or one ledger entry,
 * and finally an audit record. The read methods each open their own short-lived context from the
 * factory and share only the local-date Today and the 30-day expiry window. A result is marked
 * expired when its date is before today and near-expiry when it falls within the window.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Catalog;
using IxneMex.Domain.Inventory;

namespace IxneMex.Application.Inventory;

/// <summary>
/// خدمة المخزون: تسوية الوارد والصادر عبر الدفتر (<see cref="StockLedger"/>)،
/// الأرصدة بالدفعة والصلاحية، حركة الأصناف، تقويم المخزون، وتنبيهات النواقص
/// والصلاحية.
/// </summary>
public sealed class InventoryService
{
    // نافذة تنبيه الصلاحية القريبة بالأيام
    public const int ExpiryWarningDays = 30;

    /// <summary>
    /// Injected collaborators; the service holds no mutable state of its own, so every query or
    /// adjustment works on a fresh context.
    /// </summary>
    private readonly IAppDbContextFactory _factory;
    private readonly ISessionContext _session;
    private readonly AuditService _audit;
    private readonly StockLedger _ledger;
    private readonly IClock _clock;

    public InventoryService(IAppDbContextFactory factory, ISessionContext session, AuditService audit, StockLedger ledger, IClock clock) { _factory = factory; _session = session; _audit = audit; _ledger = ledger; _clock = clock; }

    /// <summary>
    /// OpeningIn and DamagedBack count as incoming, and Damaged, ConsumedInternally and WriteOff as
    /// outgoing; AdjustAsync rejects every other movement type.
    /// </summary>
    public static bool IsIn(MovementType t) => t is MovementType.OpeningIn or MovementType.DamagedBack;
    public static bool IsManualOut(MovementType t) => t is MovementType.Damaged or MovementType.ConsumedInternally or MovementType.WriteOff;

    /// <summary>
    /// Converts the clock's UTC time to the machine's local time before taking the date, so expiry
    /// checks follow the local calendar day.
    /// </summary>
    private DateOnly Today => DateOnly.FromDateTime(_clock.UtcNow.ToLocalTime());

    /// <summary>تسوية يدوية للمخزون (وارد أو صادر) عبر الدفتر.</summary>
    public async Task<Result> AdjustAsync(AdjustRequest r)
    {
        // All request checks run before any database work, so a rejected request never opens a
        // context.
        if (!_session.Has("stock.adjust")) return Result.Fail("err.permission");
        if (!IsIn(r.Type) && !IsManualOut(r.Type)) return Result.Fail("err.stock.type");
        if (r.Qty <= 0m) return Result.Fail("err.stock.qty");
        // Only an opening balance may omit a reason.
        if (r.Type != MovementType.OpeningIn && string.IsNullOrWhiteSpace(r.Reason)) return Result.Fail("err.stock.reason");
        // A null unit cost passes this check; only an explicit negative value is rejected.
        if (r.UnitCost is < 0m) return Result.Fail("err.product.negative");

        var summary = "";
        return await StockLedger.RunAsync(_factory, async db =>
        {
            var batchId = r.BatchId;
            // FirstAsync throws when the product id does not exist.
            var product = await db.Products.Include(p => p.Variants).FirstAsync(p => p.Id == r.ProductId);
            if (r.VariantId is { } vid)
            {
                // The variant must be one of the product's own Variants; a variant that belongs to
                // another product is rejected.
                if (product.Variants.All(v => v.Id != vid)) throw new StockRuleException("err.stock.variant");
            }
            else if (r.BatchId is { } bid)
            {
                var batch = await db.Batches.FirstOrDefaultAsync(b => b.Id == bid) ?? throw new StockRuleException("err.stock.batch");
                if (batch.ProductId != product.Id) throw new StockRuleException("err.stock.batch");
                // A batch's expiry may be corrected only by an incoming movement; an outgoing one
                // that names a different date fails.
                if (r.ExpiryDate is { } exp && exp != batch.ExpiryDate)
                {
                    if (!IsIn(r.Type)) throw new StockRuleException("err.stock.expiry.nochange");
                    batch.ExpiryDate = exp;
                }
            }
            else if (r.BatchNo?.Trim() is { } no)
            {
                // The batch number is trimmed first, so whitespace alone gives length 0 and is
                // rejected, as is anything over 60 characters.
                if (no.Length == 0 || no.Length > 60) throw new StockRuleException("err.stock.batch");
                var batch = await db.Batches.FirstOrDefaultAsync(b => b.ProductId == product.Id && b.BatchNo == no)
                    ?? new Batch { ProductId = product.Id, BatchNo = no, ProductionDate = r.ProductionDate, ExpiryDate = r.ExpiryDate, CreatedAtUtc = _clock.UtcNow };
                // An existing batch is already tracked and left as is, while a new one is Detached
                // and must be added and saved so that its Id can go on the movement.
                if (db.Batches.Entry(batch).State == Microsoft.EntityFrameworkCore.EntityState.Detached) { db.Batches.Add(batch); await db.SaveChangesAsync(); }
                batchId = batch.Id;
            }

            // تكلفة الوارد: الافتتاحي يحدّد التكلفة، وغيره لا يخالف تكلفة قائمة.
            if (r.UnitCost is { } uc && IsIn(r.Type))
            {
                // An opening balance always overwrites the cost. DamagedBack sets it only when the
                // product has no cost yet (0), and a different nonzero cost is a fatal mismatch.
                if (r.Type == MovementType.OpeningIn) product.Cost = uc;
                else if (product.Cost == 0m) product.Cost = uc;
                else if (product.Cost != uc) throw new StockRuleException("err.stock.cost.mismatch");
            }

            if (r.Serials is { Count: > 0 } list)
            {                                // إدخال/إخراج بالسيريالات: كمية + تكلفة وحدة من المستند
                // The serial path writes movements with no variant or batch, so it is refused for
                // a request that carries a VariantId.
                if (r.VariantId is not null) throw new StockRuleException("err.serial.notonvariant");
                // An inbound needs its unit cost; an issue goes out at the product's cost when none is given.
                if ((IsIn(r.Type) ? r.UnitCost : r.UnitCost ?? product.Cost) is not { } scost) throw new StockRuleException("err.stock.unitcost");
                // Each serial is one unit, so a quantity of 3 needs exactly three serials.
                if (list.Count != (int)r.Qty) throw new StockRuleException("err.serial.countmismatch");
                var distinct = list.Select(s => s.Trim()).Where(s => s.Length > 0).Distinct().ToList();
                // Serials are trimmed and blanks and repeats dropped, so any loss means bad input:
                // ["A", " A"] becomes ["A"], whose count 1 is not 2, and the request fails.
                if (distinct.Count != list.Count || distinct.Any(s => s.Length > 60)) throw new StockRuleException("err.serial.invalid");
                // Each serial movement moves one unit through the ledger: +1 incoming, -1 outgoing.
                var qty = IsIn(r.Type) ? 1m : -1m;
                foreach (var s in distinct)
                {
                    var sn = await db.SerialNumbers.FirstOrDefaultAsync(x => x.Serial == s);
                    if (IsIn(r.Type))
                    {
                        // An unknown serial is created in stock; a known one may come back only if
                        // it was Returned for this same product.
                        if (sn is null) db.SerialNumbers.Add(sn = new SerialNumber { Serial = s, ProductId = product.Id, Status = SerialStatus.InStock, CreatedAtUtc = _clock.UtcNow, UpdatedAtUtc = _clock.UtcNow });
                        else if (sn.Status != SerialStatus.Returned || sn.ProductId != product.Id)
                            throw new StockRuleException("err.serial.dup");
                        else sn.Status = SerialStatus.InStock;
                    }
                    else
                    {
                        // Issuing requires the serial to be currently InStock under this product,
                        // and it is then marked Consumed.
                        if (sn is null || sn.Status != SerialStatus.InStock || sn.ProductId != product.Id)
                            throw new StockRuleException("err.serial.notinstock");
                        sn.Status = SerialStatus.Consumed;
                    }
                    // Saving gives a new serial its Id before the ledger posting refers to it.
                    await db.SaveChangesAsync();
                    await _ledger.PostAsync(db, product.Id, null, null, sn.Id, qty, r.Type, scost, r.Reason?.Trim() ?? "", null);
                }
                await db.SaveChangesAsync();
                // With three serials, quantity 3 and cost 2.5, the summary reads "[3×3 @2.500]
                // SKU  Type".
                summary = $"[{distinct.Count}×{r.Qty:0.###} @{scost:0.000}]  {product.Sku}  {r.Type}";
            }
            else
            {
                // Passes the product, its variant or batch, the signed quantity and the request's
                // unit cost (the product's cost when none is given) to the ledger before saving.
                await _ledger.PostAsync(db, product.Id, r.VariantId, batchId, null, IsIn(r.Type) ? r.Qty : -r.Qty, r.Type, r.UnitCost ?? product.Cost, r.Reason?.Trim() ?? "", null);
                await db.SaveChangesAsync();
                summary = $"[{r.Qty:0.###}]  {product.NameAr} / {product.NameEn}  {r.Type}";
            }

            // The audit entry is added to the same context, so RunAsync commits it in one
            // transaction with the movements.
            _audit.Add(db, "stock.adjust", nameof(Product), product.Id.ToString(), $"{summary}  {r.Reason?.Trim()}");
        });
    }

    /// <summary>الأرصدة مع فلاتر النص والفئة والنواقص.</summary>
    public async Task<IReadOnlyList<StockRow>> BalancesAsync(StockQuery q)
    {
        await using var db = _factory.Create();
        // Inner joins keep only positive balances whose product has a matching Units entry.
        // The variant shown is the balance's VariantId, and the batch is looked up per balance
        // row.
        var query = from b in db.StockBalances
                    join p in db.Products on b.ProductId equals p.Id
                    join unit in db.Units on p.UnitId equals unit.Id
                    where b.OnHand > 0m
                    select new { b, p, v = b.VariantId == null ? null : p.Variants.FirstOrDefault(x => x.Id == b.VariantId), bt = b.BatchId == null ? null : db.Batches.FirstOrDefault(x => x.Id == b.BatchId), UnitCode = unit.Code, Barcodes = p.Barcodes.Select(c => c.Code).ToList() };
        // The category filter runs in SQL, while the text filter below runs in memory with
        // ordinal, case-sensitive Contains over SKU, barcode and both names.
        if (q.CategoryId is { } cat) query = query.Where(x => x.p.CategoryId == cat);
        var rows = await query.ToListAsync();

        var text = q.Text?.Trim() ?? "";
        if (text.Length > 0)
            rows = rows.Where(x => x.p.Sku.Contains(text) || x.Barcodes.Any(c => c.Contains(text))
                || x.p.NameAr.Contains(text) || (x.p.NameEn ?? "").Contains(text)).ToList();

        var today = Today;
        // A batch expiring yesterday is flagged expired. One expiring today through today plus 30
        // days inclusive is flagged near, and a balance without a batch is neither.
        var result = rows.Select(x => new StockRow(x.p.Id, x.p.NameAr, x.p.NameEn, x.p.Sku, x.v is null ? null : VariantText(x.v.Size, x.v.Color, x.v.Model),
            x.bt?.Id, x.bt?.BatchNo, x.bt?.ExpiryDate, x.b.OnHand, x.UnitCode, x.p.Cost, x.p.MinStock,
            x.bt?.ExpiryDate is { } e && e < today, x.bt?.ExpiryDate is { } e2 && e2 >= today && e2 <= today.AddDays(ExpiryWarningDays))).ToList();

        if (q.LowOnly)
        {
            // A product counts as low when MinStock is positive and its filtered rows sum to at
            // most MinStock. For example, batches of 4 and 5 against MinStock 10 give 9, so both
            // rows stay; a product with no positive balance has no rows and never appears.
            var low = result.GroupBy(r => r.ProductId)
                .Where(g => g.First().MinStock > 0m && g.Sum(r => r.OnHand) <= g.First().MinStock)
                .Select(g => g.Key).ToHashSet();
            result = result.Where(r => low.Contains(r.ProductId)).ToList();
        }
        // Batches expiring within that many days, or (a negative number) those already expired.
        if (q.ExpiringWithinDays is { } days)
            result = result.Where(r => days < 0 ? r.IsExpired : r.Expiry is { } e && e >= today && e <= today.AddDays(days)).ToList();
        return result;
    }

    /// <summary>
    /// Joins the non-blank parts with " / ", so ("M", null, "X") gives "M / X" and three blanks
    /// give "".
    /// </summary>
    public static string VariantText(string? size, string? color, string? model) =>
        string.Join(" / ", new[] { size, color, model }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>حركة الأصناف، الأحدث أولاً.</summary>
    public async Task<IReadOnlyList<MovementRow>> MovementsAsync(int? productId = null, DateTime? fromUtc = null, DateTime? toUtc = null, MovementType? type = null, int take = 500)
    {
        await using var db = _factory.Create();
        // Left joins keep movements that have no batch, variant or serial record, leaving those
        // columns null.
        var query = from m in db.StockMovements
                    join p in db.Products on m.ProductId equals p.Id
                    join b in db.Batches on m.BatchId equals b.Id into bb
                    from b in bb.DefaultIfEmpty()
                    join v_ in db.ProductVariants on m.VariantId equals v_.Id into ve
                    from v_ in ve.DefaultIfEmpty()
                    join s in db.SerialNumbers on m.SerialId equals s.Id into se
                    from s in se.DefaultIfEmpty()
                    select new { x = m, p.NameAr, p.NameEn, p.Sku, v = v_, BatchNo = b == null ? null : b.BatchNo, Serial = s == null ? null : s.Serial };
        if (productId is not null) query = query.Where(r => r.x.ProductId == productId);
        // The date range is half-open: fromUtc is included and toUtc excluded.
        if (fromUtc is not null) query = query.Where(r => r.x.AtUtc >= fromUtc);
        if (toUtc is not null) query = query.Where(r => r.x.AtUtc < toUtc);
        if (type is not null) query = query.Where(r => r.x.Type == type);
        // Sorting by Id descending before Take returns the newest take movements, 500 by default.
        var rows = await query.OrderByDescending(r => r.x.Id).Take(take).ToListAsync();
        return rows.Select(r => new MovementRow(r.x.Id, r.x.AtUtc, r.NameAr, r.NameEn, r.Sku,
            r.v is null ? null : VariantText(r.v.Size, r.v.Color, r.v.Model), r.BatchNo, r.Serial, r.x.Qty, r.x.Type, r.x.UnitCost, r.x.Reason, r.x.DocumentRef, r.x.UserName)).ToList();
    }

    /// <summary>تقويم المخزون بالتكلفة، الأعلى قيمة أولاً.</summary>
    public async Task<IReadOnlyList<ValuationRow>> ValuationAsync()
    {
        await using var db = _factory.Create();
        // Only positive balances are valued. Rows are grouped by product names and VariantId, and
        // each group is worth the sum of OnHand × Cost.
        var raw = await db.StockBalances.Where(b => b.OnHand > 0m)
            .Join(db.Products, b => b.ProductId, p => p.Id, (b, p) => new
            {
                p.NameAr,
                p.NameEn,
                b.VariantId,
                b.OnHand,
                p.Cost
            })
            .GroupBy(x => new { x.NameAr, x.NameEn, x.VariantId })
            .Select(g => new { Ar = g.Key.NameAr, En = g.Key.NameEn, Qty = g.Sum(x => x.OnHand), Value = g.Sum(x => x.OnHand * x.Cost) })
            .ToListAsync();
        // Rounding to 3 decimals and sorting by value happen in memory after the grouped query
        // returns.
        return raw.OrderByDescending(r => r.Value)
            .Select(r => new ValuationRow(r.Ar, r.En, r.Qty, Math.Round(r.Value, 3)))
            .ToList();
    }

    /// <summary>تنبيهات المخزون: النواقص، القريبة الانتهاء، المنتهية، وقيمة المخزون.</summary>
    public async Task<StockAlerts> AlertsAsync()
    {
        await using var db = _factory.Create();
        var today = Today;
        var soon = today.AddDays(ExpiryWarningDays);
        // Counts active, stock-tracked products with a positive MinStock whose total balance is at
        // most MinStock. A product with no balance rows sums to 0, so it counts here, unlike in
        // BalancesAsync.
        var low = await db.Products.CountAsync(p => p.IsActive && p.TrackStock && p.MinStock > 0m && (db.StockBalances.Where(b => b.ProductId == p.Id).Sum(b => (decimal?)b.OnHand) ?? 0m) <= p.MinStock);
        // The composed query runs twice, once per count below, and it counts balance rows with a
        // batch rather than distinct batches.
        var expiryDates = db.StockBalances.Where(b => b.OnHand > 0m && b.BatchId != null)
            .Join(db.Batches, b => b.BatchId, bt => (int?)bt.Id, (b, bt) => bt.ExpiryDate);
        var expired = await expiryDates.CountAsync(e => e != null && e < today);
        var nearBatches = await expiryDates.CountAsync(e => e != null && e >= today && e <= soon);
        // The total sums OnHand × Cost over every balance row, without the OnHand > 0 filter used
        // by ValuationAsync.
        var value = await db.StockBalances.Join(db.Products, b => b.ProductId, p => p.Id, (b, p) => b.OnHand * p.Cost).SumAsync(v => (decimal?)v) ?? 0m;
        // Arguments follow the constructor order: low, near-expiry, expired, then value rounded to
        // 3 decimals.
        return new StockAlerts(low, nearBatches, expired, Math.Round(value, 3));
    }

    /// <summary>دفعات صنف فيها رصيد لمختار الصادر (الأقرب صلاحية أولاً).</summary>
    public async Task<IReadOnlyList<PickOption>> BatchesInStockAsync(int productId, int? variantId)
    {
        await using var db = _factory.Create();
        // The inner join drops balances without a batch. Under EF Core's default null semantics a
        // null variantId matches rows without a variant, and rows are ordered by expiry ascending.
        var rows = await (from b in db.StockBalances
                          join bt in db.Batches on b.BatchId equals bt.Id
                          where b.ProductId == productId && b.VariantId == variantId && b.OnHand > 0m
                          orderby bt.ExpiryDate
                          select new { bt.Id, bt.BatchNo, bt.ExpiryDate, b.OnHand }).ToListAsync();
        // The label is the batch number followed by the expiry as dd-MM-yyyy in parentheses, or
        // just the batch number when there is no expiry.
        return rows.Select(r => new PickOption(r.Id, r.ExpiryDate is { } e ? $"{r.BatchNo}  ({e:dd-MM-yyyy})" : r.BatchNo, r.OnHand)).ToList();
    }

    /// <summary>سيريالات في المخزن لصنف/متغير.</summary>
    public async Task<IReadOnlyList<string>> SerialsInStockAsync(int productId, int? variantId)
    {
        await using var db = _factory.Create();
        // Returns only serials whose status is InStock for this product and variant, sorted by
        // serial text.
        return await db.SerialNumbers.Where(s => s.ProductId == productId && s.VariantId == variantId && s.Status == SerialStatus.InStock).OrderBy(s => s.Serial).Select(s => s.Serial).ToListAsync();
    }
}
