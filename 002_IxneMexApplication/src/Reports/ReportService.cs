/*
 * Builds a sales report over a range of local days. It converts the days to a half-open UTC window
 * and runs a chain of queries on one context: completed-sale headers, returns and their lines,
 * sale lines, expenses, stock-loss movements, products and categories. Each return line is first
 * reduced to a prorated refund tax, an ex-tax amount and a restored cost, so every breakdown nets
 * returns the same way. Product, category, tax and total rows net sales against returns, while
 * day, payment and cashier rows set gross sales beside refunds. Money figures pass through R;
 * profit is net revenue minus cost, expenses and stock losses.
 */
using IxneMex.Application.Abstractions;
using IxneMex.Application.Security;
using IxneMex.Domain.Expenses;
using IxneMex.Domain.Inventory;
using IxneMex.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace IxneMex.Application.Reports;

/// <summary>Read-only aggregation over a range of local days.</summary>
public sealed class ReportService
{
    /// <summary>
    /// A new context comes from this factory on each BuildAsync call and is disposed when the call
    /// ends.
    /// </summary>
    private IAppDbContextFactory _factory;
    private ISessionContext _session;
    /// <summary>
    /// The limit is on the difference in day numbers, so a difference of exactly 400 still passes
    /// and covers 401 local days inclusive.
    /// </summary>
    public const int MaxDays = 400;

    /// <summary>
    /// All losses — damaged, consumed internally, written off, and count differences. A count
    /// difference can be *in* (found stock). A return written off as damaged is not listed: its
    /// cost is never restored below, so it already weighs on the cost of goods.
    /// </summary>
    private static readonly MovementType[] LossTypes =
    {
        MovementType.Damaged, MovementType.ConsumedInternally, MovementType.WriteOff,
        MovementType.Count,
    };

    public ReportService(IAppDbContextFactory factory, ISessionContext session)
    {
        this._factory = factory;
        this._session = session;
    }

    // A range is local days; UTC-day summaries split mid-day.
    public static DateTime UtcStart(DateOnly day)
        => day.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local).ToUniversalTime();

    /// <summary>The sales / returns / profit report for [from..to] (local days).</summary>
    public async Task<SalesReport?> BuildAsync(DateOnly from, DateOnly to)
    {
        // Both ends are inclusive local days, so from equal to to is a valid one-day report.
        if (to < from)
            return null;
        if (to.DayNumber - from.DayNumber > MaxDays)
            return null;
        // fromUtc is the UTC instant of local midnight at the start of from, and toUtc is local
        // midnight of the day after to. Every query below keeps AtUtc >= fromUtc and < toUtc (expenses:
        // SpentOn in from..to), so the last day is counted in full and nothing is counted twice.
        var fromUtc = UtcStart(from);
        var toUtc = UtcStart(to.AddDays(1));
        // All queries share this one context and are awaited one after another, because an EF Core
        // context does not support concurrent operations.
        await using var db = this._factory.Create();

        // ── sales (non-void).
        var salesQ = db.Sales.AsNoTracking()
            .Where(x => x.Status == SaleStatus.Completed && x.AtUtc >= fromUtc
                && x.AtUtc < toUtc);
        // Cost is each sale's stored CostTotal (base quantity times unit cost over its lines).
        // Several UTC keys can map to the same local date; perDay merges them.
        var headers = await salesQ
            .GroupBy(x => x.AtUtc)
            .Select(g => new
            {
                Day = g.Key,
                Count = g.Count(),
                Sub = g.Sum(x => x.Subtotal),
                Disc = g.Sum(x => x.LineDiscounts + x.InvoiceDiscount),
                Tax = g.Sum(x => x.Tax + x.TaxIncluded),
                Total = g.Sum(x => x.Total),
                Cost = g.Sum(x => x.CostTotal),
            })
            .ToListAsync();

        // ── returns in range; a void is left out, as its sale is already left out above.
        var returns = await db.Returns.AsNoTracking()
            .Where(x => x.Kind != ReturnKind.Void && x.AtUtc >= fromUtc && x.AtUtc < toUtc)
            .Select(x => new { x.Id, x.AtUtc, x.Total, x.RefundMethod, x.CashierName })
            .ToListAsync();
        // The ids become an IN list for the return-line query; with no returns in range no lines
        // match.
        var returnIds = returns.Select(x => x.Id).ToList();

        // ── sale lines (of non-void sales) and return lines (of returns in range).
        var saleLines = await salesQ.SelectMany(x => x.Lines)
            .Select(l => new
            {
                l.ProductId,
                Qty = l.BaseQty,
                ExTax = l.Total - l.Tax,
                l.Tax,
                Cost = l.BaseQty * l.UnitCost,
                l.TaxPercent,
            })
            .ToListAsync();
        // Each return line pulls the tax and total of its original sale line, so the refunded tax
        // can be prorated below.
        var returnLines = await db.ReturnLines.AsNoTracking()
            .Where(l => returnIds.Contains(l.ReturnId))
            .Join(db.SaleLines, l => l.SaleLineId, s => s.Id, (l, s) => new { l.ReturnId, l.ProductId, s.TaxPercent, l.BaseQty, l.Condition,
                l.Amount, s.Tax, s.Total, s.UnitCost })
            .ToListAsync();

        // The cost the business gave back on a return: 0 when the goods were damaged (not resold),
        // else the sold-at cost.
        var returnAugmented = returnLines.Select(l =>
        {
            // Refund tax is the refunded share of the sale line's tax. For example, line Total 115
            // and Tax 15 with Amount 57.5 gives 57.5 * 15 / 115 = 7.5, so ExTax is 50. A zero line
            // total yields zero tax and avoids dividing by zero.
            var refundTax = l.Total == 0m ? 0m : Math.Round(l.Amount * l.Tax / l.Total, 3);
            // For example, a unit cost of 4 on 3 base units restores a cost of 12. A damaged line
            // restores 0, so its refund lowers revenue while the cost stays spent.
            var restoredCost = l.Condition == ReturnCondition.Damaged ? 0m : l.UnitCost * l.BaseQty;
            return new { l.ReturnId, l.ProductId, l.TaxPercent, l.BaseQty, l.Amount, l.Condition,
                Tax = refundTax, ExTax = l.Amount - refundTax, Cost = restoredCost };
        }).ToList();

        // ── expenses by category.
        var expenses = await db.Expenses.AsNoTracking()
            .Where(x => x.Status != ExpenseStatus.Cancelled && x.SpentOn >= from && x.SpentOn <= to)
            .GroupBy(x => x.CategoryId).Select(g => new { CategoryId = g.Key, Count = g.Count(), Amount = g.Sum(x => x.Amount) }).ToListAsync();
        // All expense categories are loaded, and the rows look up names by id.
        var expenseCats = await db.ExpenseCategories.AsNoTracking().ToDictionaryAsync(c => c.Id);

        // ── stock losses in range, valued at the cost snapshot of each movement.
        var losses = await db.StockMovements.AsNoTracking()
            .Where(m => LossTypes.Contains(m.Type) && m.AtUtc >= fromUtc && m.AtUtc < toUtc)
            .SumAsync(m => (decimal?)(-m.Qty * m.UnitCost)) ?? 0m;

        // Product info for every id on either side of the range, one query (distinct, small).
        var productIds = saleLines.Select(l => l.ProductId).Concat(returnAugmented.Select(l => l.ProductId))
            .Distinct().ToList();
        // Ids with no matching product stay absent, and their rows get empty SKU and names.
        var products = await db.Products.AsNoTracking().Where(x => productIds.Contains(x.Id))
            .Select(p => new { p.Id, p.Sku, p.NameAr, p.NameEn, p.CategoryId }).ToDictionaryAsync(p => p.Id);
        // Indexing a lookup with an absent key gives an empty sequence. A product that was only
        // returned therefore gets a row with negative quantity.
        var soldBy = saleLines.ToLookup(l => l.ProductId);
        var backBy = returnAugmented.ToLookup(l => l.ProductId);

        // For example, if 10 base units sell for 100 ex-tax at cost 60 and 2 undamaged units come
        // back at 20 ex-tax and cost 12, the row has Qty 8, Revenue 80 and Cost 48.
        var rows = productIds.Select(id =>
        {
            products.TryGetValue(id, out var p);
            var sold = soldBy[id]; var back = backBy[id];
            return new ProductReportRow(id, p?.Sku ?? "", p?.NameAr ?? "", p?.NameEn ?? "",
                sold.Sum(l => l.Qty) - back.Sum(r => r.BaseQty),
                R(sold.Sum(l => l.ExTax) - back.Sum(r => r.ExTax)),
                R(sold.Sum(l => l.Cost) - back.Sum(r => r.Cost)));
        }).ToList();

        var categories = await db.Categories.AsNoTracking().ToDictionaryAsync(c => c.Id);
        // Products without a category, and ids with no product, fall under a null key.
        var categoryRows = rows.GroupBy(r => products.GetValueOrDefault(r.ProductId)?.CategoryId)
            .Select(g =>
            {
                // A null key is looked up as -1; where no category matches, the names are empty.
                categories.TryGetValue(g.Key ?? -1, out var c);
                return new CategoryReportRow(g.Key, c?.NameAr ?? "", c?.NameEn ?? "",
                    g.Sum(r => r.Qty), g.Sum(r => r.Revenue), g.Sum(r => r.Cost));
            }).OrderByDescending(c => c.Revenue).ToList();

        // ── totals.
        var revenue = R(saleLines.Sum(l => l.ExTax) - returnAugmented.Sum(r => r.ExTax));
        var cost = R(saleLines.Sum(l => l.Cost) - returnAugmented.Sum(r => r.Cost));
        var saleCount = headers.Sum(h => h.Count);
        var subTotal = R(headers.Sum(h => h.Sub));
        var discount = R(headers.Sum(h => h.Disc));
        var salesTotal = R(headers.Sum(h => h.Total));
        var salesTax = R(headers.Sum(h => h.Tax));
        // The return total comes from the return headers, while the return tax is the sum of the
        // prorated line taxes.
        var returnsTotal = R(returns.Sum(r => r.Total));
        var returnsTax = R(returnAugmented.Sum(r => r.Tax));
        var expensesTotal = R(expenses.Sum(e => e.Amount));
        var expensesCount = expenses.Sum(e => e.Count);

        // ── per local day: sales count, sales, returns and gross profit net of returns.
        var perDay = new SortedDictionary<DateOnly, (int Count, decimal Sales, decimal Returns, decimal Profit)>();
        // TryGetValue leaves a zero tuple for a new day. Day profit is total minus tax minus the
        // cost of the sold lines.
        foreach (var h in headers)
        {
            var day = LocalDay(h.Day);
            perDay.TryGetValue(day, out var d);
            perDay[day] = (d.Count + h.Count, d.Sales + h.Total, d.Returns, d.Profit + (h.Total - h.Tax - h.Cost));
        }
        // Each return lowers its own day's profit by its ex-tax amount minus its restored cost. A
        // day with only returns still gets a row.
        foreach (var r in returns)
        {
            var day = LocalDay(r.AtUtc);
            var back = returnAugmented.Where(x => x.ReturnId == r.Id).ToList();
            perDay.TryGetValue(day, out var d);
            perDay[day] = (d.Count, d.Sales, d.Returns + r.Total, d.Profit - (back.Sum(x => x.ExTax) - back.Sum(x => x.Cost)));
        }
        // Only profit is rounded here; sales and returns keep their summed values.
        var dayRows = perDay.Select(kv => new DayRow(kv.Key, kv.Value.Count, kv.Value.Sales, kv.Value.Returns, R(kv.Value.Profit))).ToList();

        // ── payment split: gross by sale payment, refunds by refund method.
        var payments = await salesQ.SelectMany(x => x.Payments).GroupBy(x => x.Method)
            .Select(g => new { Method = g.Key, Count = g.Count(), Amount = g.Sum(x => x.Amount) }).ToListAsync();
        // Methods are the union of sale payment and refund methods, so a method used only for
        // refunds appears with zero count and amount.
        var pays = payments.Select(p => p.Method).Concat(returns.Select(r => r.RefundMethod)).Distinct().OrderBy(m => m)
            .Select(m => new MethodRow(m,
                payments.Where(p => p.Method == m).Sum(p => p.Count),
                payments.Where(p => p.Method == m).Sum(p => p.Amount),
                returns.Where(r => r.RefundMethod == m).Sum(r => r.Total))).ToList();

        // ── per cashier: sales + their logged-invoice returns.
        var cashierSales = await salesQ.GroupBy(x => x.CashierName)
            .Select(g => new { Name = g.Key, Count = g.Count(), Total = g.Sum(x => x.Total) }).ToListAsync();
        // Returns are counted under the cashier who logged the return, and that cashier's name
        // joins the list even without sales.
        var cashierNames = cashierSales.Select(c => c.Name).Concat(returns.Select(r => r.CashierName)).Distinct().OrderBy(n => n).ToList();
        // LINQ ordering is stable, so cashiers with equal sales stay in alphabetical order.
        var cashiers = cashierNames.Select(n => new CashierReportRow(n,
                cashierSales.Where(c => c.Name == n).Sum(c => c.Count),
                cashierSales.Where(c => c.Name == n).Sum(c => c.Total),
                returns.Count(r => r.CashierName == n),
                returns.Where(r => r.CashierName == n).Sum(r => r.Total)))
            .OrderByDescending(c => c.Sales).ToList();

        // ── tax breakdown.
        var allTaxes = saleLines.Select(l => l.TaxPercent).Concat(returnAugmented.Select(r => r.TaxPercent)).Distinct().OrderBy(p => p).ToList();
        // Each tax rate nets its sale-line ex-tax and tax against the prorated return figures at
        // the same rate.
        var taxRows = allTaxes.Select(p => new TaxReportRow(p,
            R(saleLines.Where(l => l.TaxPercent == p).Sum(l => l.ExTax)
                - returnAugmented.Where(r => r.TaxPercent == p).Sum(r => r.ExTax)),
            R(saleLines.Where(l => l.TaxPercent == p).Sum(l => l.Tax)
                - returnAugmented.Where(r => r.TaxPercent == p).Sum(r => r.Tax)))).ToList();

        // ── returns by condition.
        var conditionRows = returnAugmented.GroupBy(r => r.Condition).OrderBy(g => g.Key)
            .Select(g => new ConditionReportRow(g.Key, g.Count(), g.Sum(r => r.BaseQty), g.Sum(r => r.Amount))).ToList();

        // Expense rows are sorted by amount, largest first, with empty names for unknown
        // categories.
        var expenseRows = expenses.OrderByDescending(e => e.Amount).Select(e => new ExpenseReportRow(e.CategoryId,
            expenseCats.GetValueOrDefault(e.CategoryId)?.NameAr ?? "", expenseCats.GetValueOrDefault(e.CategoryId)?.NameEn ?? "",
            e.Count, e.Amount)).ToList();

        // Losses sum -Qty times the snapshot cost over the loss movement types. Stock going out,
        // for example Qty -5 at cost 2, adds 10, and found stock with positive Qty lowers the
        // total. With no movements the null sum becomes 0.
        return new SalesReport(from, to, new ReportSummary(saleCount, subTotal, discount, salesTotal, salesTax,
            returns.Count, returnsTotal, returnsTax, revenue, cost, R(losses), expensesTotal, expensesCount),
            dayRows, pays, categoryRows,
            rows.OrderByDescending(p => p.Revenue).ThenBy(p => p.Sku).ToList(),
            cashiers, taxRows, conditionRows, expenseRows);
    }

    /// <summary>
    /// The stored value is marked as UTC whatever its Kind, then converted to the machine's local
    /// date.
    /// </summary>
    private static DateOnly LocalDay(DateTime utc)
        => DateOnly.FromDateTime(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime());

    /// <summary>
    /// Math.Round defaults to rounding half to even, so 0.0025 becomes 0.002.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 3);
}
