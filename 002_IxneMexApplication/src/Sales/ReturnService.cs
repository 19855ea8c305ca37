/*
 * Handles returns and voids of a sale and the exchange credit they can leave behind. FindSaleAsync
 * and CreateAsync both use ReturnedByLineAsync to learn what each sale line has already given
 * back. CreateAsync locks the sale row first, then checks the shift and the approval, prices each
 * line and posts stock through RestockAsync, all inside one StockLedger.RunAsync callback.
 * ReceiptAsync and ListAsync read saved returns back. CreditAsync finds an exchange credit that no
 * sale has used yet, and RefundCreditAsync pays it out as an ordinary refund instead.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Common;
using IxneMex.Application.Inventory;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Catalog;
using IxneMex.Domain.Inventory;
using IxneMex.Domain.Sales;

namespace IxneMex.Application.Sales;

/// <summary>
/// المرتجعات: استرجاع من فاتورة مصدر (جزئي/كامل) أو إلغاؤها. كل الذي يعود يدخل «بحالته»:
/// صالح يعود للمخزن · سليم تالف يُسجَّل تالفًا (حركة إرجاع ثم تلف) · تالف معيب لا يدخل المخزن.
/// تكلفة البضاعة الراجعة تبقى تكلفة البند الأصليّة.
/// الإلغاء للفاتورة الكاملة فقط (مرتجع جزئي ⇒ إلغاء الفاتورة ممنوع).
/// كل عملية حساسة تتطلب صلاحيتها أو توثيق مفوِّض وتُختم الفاتورة/المرتجع باسم المفوِّض.
/// </summary>
public sealed class ReturnService
{
    private readonly IAppDbContextFactory _factory;
    private readonly ISessionContext _session;
    private readonly AuditService _audit;
    private readonly StockLedger _ledger;
    private readonly IClock _clock;

    public ReturnService(
        IAppDbContextFactory factory, ISessionContext session, AuditService audit, StockLedger ledger, IClock clock)
    {
        _factory = factory;
        _session = session;
        _audit = audit;
        _ledger = ledger;
        _clock = clock;
    }

    /// <summary>
    /// Rounds to three decimals with halves going away from zero, so 10/3 becomes 3.333 and 2.0005
    /// becomes 2.001.
    /// </summary>
    private static decimal R(decimal v) => decimal.Round(v, 3, MidpointRounding.AwayFromZero);

    /// <summary>بحث الفاتورة برقمها للاسترجاع (تُرجع الرقم بالضبط): الحقول + الباقي لكل بند بناءً على المرتجعات السابقة.</summary>
    public async Task<ReturnableSale?> FindSaleAsync(string number)
    {
        // Without pos.sell the caller gets null, the same answer as for an unknown number.
        if (!_session.Has("pos.sell"))
            return null;
        await using var db = _factory.Create();
        // A null number becomes an empty string; the trimmed, upper-cased text must then equal the
        // stored number exactly.
        var n = (number ?? "").Trim().ToUpperInvariant();
        var sale = await db.Sales.AsNoTracking().Include(s => s.Lines).Include(s => s.Payments)
            .FirstOrDefaultAsync(s => s.Number == n);
        if (sale is null)
            return null;
        var returned = await ReturnedByLineAsync(db, sale.Id);
        // Maps each unit code to AllowsDecimal; a code missing from the table reads as false, so
        // its line is treated as whole units only.
        var units = await db.Units.AsNoTracking().ToDictionaryAsync(u => u.Code, u => u.AllowsDecimal);
        var customer = sale.CustomerId is { } cid
            ? await db.Customers.Where(c => c.Id == cid).Select(c => c.Name).FirstOrDefaultAsync()
            : null;
        // The cast to decimal? makes SumAsync give null when there are no earlier returns, and
        // that becomes 0.
        var prior = await db.Returns.Where(r => r.SaleId == sale.Id).SumAsync(r => (decimal?)r.Total) ?? 0m;
        return new ReturnableSale(
            sale.Id, sale.Number, sale.AtUtc, sale.CashierName, customer, sale.Total, sale.Status,
            sale.Payments.Select(p => p.Method).Distinct().ToList(),
            sale.Lines.OrderBy(l => l.LineNo).Select(l =>
            {
                // A line with no earlier returns gets (0, 0).
                var (qty, amt) = returned.GetValueOrDefault(l.Id);
                // The unit price is the line total over its quantity, rounded to three decimals,
                // or 0 for a zero quantity so nothing divides by zero. The last flag marks
                // whole-units-only lines with the same rule CreateAsync enforces.
                return new ReturnableLine(
                    l.Id, l.NameAr, l.NameEn, l.Sku, l.Serial, l.UnitCode, l.Qty, qty,
                    l.Qty == 0 ? 0 : R(l.Total / l.Qty),
                    l.Factor != 1m || !units.GetValueOrDefault(l.UnitCode));
            }).ToList(),
            prior);
    }

    /// <summary>ما أُرجع سابقًا لكل بند (الكمية بالوحدة المعروضة + المبلغ) — لحد الباقي ولإلغاء الفاتورة.</summary>
    private static async Task<Dictionary<long, (decimal Qty, decimal Amount)>> ReturnedByLineAsync(
        IAppDbContext db, Guid saleId)
    {
        // Sums, per sale line id, the quantities and amounts of return lines from every return of
        // this sale. Qty is in the sold unit, not the base unit, so it compares directly with
        // SaleLine.Qty.
        return await (
            from rl in db.ReturnLines
            where (from r in db.Returns where r.Id == rl.ReturnId && r.SaleId == saleId select r).Any()
            group rl by rl.SaleLineId into g
            select new { g.Key, Qty = g.Sum(x => x.Qty), Amount = g.Sum(x => x.Amount) })
            .ToDictionaryAsync(x => x.Key, x => (x.Qty, x.Amount));
    }

    /// <summary>تنفيذ الاسترجاع/الإلغاء دفعة واحدة:
    /// قفل صارم لصف الفاتورة UPDLOCK+ROWLOCK (لا يُرجع الكميّة نفسها معاملتان متزامنتان) ⇒ الباقي المحسوب آمن،
    /// ومبلغ كل بند راجع يُحسب بنسبته من مبلغ البيع الأصلي (آخر كميّة تأخذ الباقي كاملًا).</summary>
    public async Task<Result<ReturnReceipt>> CreateAsync(ReturnRequest req)
    {
        if (!_session.Has("pos.sell"))
            return Result<ReturnReceipt>.Fail("err.permission");
        // The reason is required, and after trimming it may be at most 300 characters.
        if (string.IsNullOrWhiteSpace(req.Reason) || req.Reason.Trim().Length > 300)
            return Result<ReturnReceipt>.Fail("err.return.reason");
        // الاستبدال وحده يُردّ رصيدًا، وغيره لا يُردّ رصيدًا — يُرفض الخليط.
        if ((req.Kind == ReturnKind.Exchange) != (req.RefundMethod == PaymentMethod.Credit))
            return Result<ReturnReceipt>.Fail("err.return.method");

        // Set inside the callback because RunAsync only reports success or an error key; it is
        // read only when that result is Ok.
        ReturnReceipt? receipt = null;
        // Every rule failure inside the callback throws StockRuleException; the Ok and ErrorKey of
        // this call decide the Result returned below.
        var result = await StockLedger.RunAsync(_factory, async db =>
        {
            // القفل يؤخَذ من أوّل عبارة قبل كل قرار حساس (صلاحيّة/موافقة/كمّيات).
            var sales = await db.Sales.FromSqlInterpolated($"SELECT * FROM Sales WITH (UPDLOCK, ROWLOCK) WHERE Id = {req.SaleId}").ToListAsync();
            // No row for the requested id means err.notFound.
            var locked = sales.SingleOrDefault() ?? throw new StockRuleException("err.notFound");
            // The raw SQL query brings no lines, so loading them into the same context fills
            // locked.Lines.
            await db.SaleLines.Where(l => l.SaleId == locked.Id).LoadAsync();
            // A voided sale accepts no further returns.
            if (locked.Status == SaleStatus.Voided)
                throw new StockRuleException("err.return.voided");
            // An open shift must exist on this terminal and belong to the signed-in user.
            var shift = await db.Shifts.FirstOrDefaultAsync(s => s.TerminalCode == _session.TerminalCode && s.Status == ShiftStatus.Open)
                ?? throw new StockRuleException("err.shift.none");
            if (shift.UserId != _session.User!.Id)
                throw new StockRuleException("err.shift.otherUser");

            var perm = req.Kind == ReturnKind.Void ? "sale.void" : "return.approve";
            var rule = await db.Settings.AsNoTracking().Where(s => s.Key == "auth.rule." + (req.Kind == ReturnKind.Void ? "voids" : "returns"))
                .Select(s => s.Value).FirstOrDefaultAsync();
            // The rule is on unless the setting is exactly "false"; a missing setting counts as
            // on.
            var ruleOn = rule != "false";
            int approvedBy;
            string approvedName, method;
            // An approver who is the current user is handled by the own-permission branch below
            // rather than being verified again.
            if (req.Approver is not null && req.Approver.UserId != _session.User.Id)
            {
                var approver = await ApprovalService.VerifyApproverAsync(db, req.Approver.UserId, perm)
                    ?? throw new StockRuleException("err.approval.noPermission");
                approvedBy = approver.Id; method = req.Approver.Method; approvedName = approver.FullName;
            }
            else if (_session.Has(perm) || !ruleOn)
            {
                // The method is "permission" when the user holds the permission, otherwise
                // "rule-off" because the rule is disabled.
                approvedBy = _session.User.Id; approvedName = _session.User.FullName;
                method = _session.Has(perm) ? "permission" : "rule-off";
            }
            else
                throw new StockRuleException("err.return.needsApproval");

            // Read after the lock, so remaining quantities include every return committed before
            // this one.
            var returned = await ReturnedByLineAsync(db, locked.Id);
            // الإلغاء = مرتجع كل بند بكميته الكاملة وبحالة صالحة.
            var reqLines = req.Kind == ReturnKind.Void
                ? locked.Lines.Select(l => new ReturnLineRequest(l.Id, l.Qty, ReturnCondition.Good, null)).ToList()
                : req.Lines.Where(l => l.Qty > 0).ToList();
            // A void is refused once any partial return exists, because it always returns each
            // line's full quantity.
            if (req.Kind == ReturnKind.Void && returned.Count > 0)
                throw new StockRuleException("err.return.voidAfterReturn");
            if (reqLines.Count == 0)
                throw new StockRuleException("err.return.nothing");
            // Two entries for the same sale line could each pass the remaining-quantity check
            // alone, so duplicates are refused with the same key.
            if (reqLines.Select(r => r.SaleLineId).Distinct().Count() != reqLines.Count)
                throw new StockRuleException("err.return.nothing");

            var productIds = locked.Lines.Select(l => l.ProductId).Distinct().ToList();
            var products = await db.Products.AsNoTracking().Include(p => p.Unit)
                .Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);
            // A null terminal code is stored as an empty string.
            var ret = new SaleReturn
            {
                Id = Guid.NewGuid(), SaleId = locked.Id, SaleNumber = locked.Number, Kind = req.Kind,
                TerminalCode = _session.TerminalCode ?? "", ShiftId = shift.Id,
                CashierId = _session.User.Id, CashierName = _session.User.FullName,
                ApprovedById = approvedBy, ApprovedByName = approvedName, ApprovalMethod = method,
                Reason = req.Reason.Trim(), RefundMethod = req.RefundMethod,
                RefundReference = string.IsNullOrWhiteSpace(req.RefundReference) ? null : req.RefundReference.Trim(),
                AtUtc = _clock.UtcNow,
            };
            // The counter is padded to six digits, so 42 gives RT-000042.
            ret.Number = $"RT-{await Common.Counters.NextAsync(db, "return.next"):000000}";
            // Lines are handled in product-id order rather than in request order.
            foreach (var r in reqLines.OrderBy(r => locked.Lines.First(l => l.Id == r.SaleLineId).ProductId))
            {
                var line = locked.Lines.FirstOrDefault(l => l.Id == r.SaleLineId)
                    ?? throw new StockRuleException("err.notFound");
                var (retQty, retAmt) = returned.GetValueOrDefault(line.Id);
                var remain = line.Qty - retQty;
                // The quantity must be positive, no more than what remains, and have at most three
                // decimals. Example: sold 5 with 2 already returned leaves 3, so 3.5 and 1.2345
                // both fail.
                if (r.Qty <= 0 || r.Qty > remain || decimal.Round(r.Qty, 3) != r.Qty)
                    throw new StockRuleException("err.return.tooMuch");
                var product = products[line.ProductId];
                // Packed units (factor not 1) and units without decimals accept only whole
                // quantities.
                if ((line.Factor != 1m || !product.Unit.AllowsDecimal) && r.Qty != decimal.Truncate(r.Qty))
                    throw new StockRuleException("err.stock.wholeUnits");
                // Partial returns are priced by share; the one that empties the line takes
                // whatever is left. Example: total 10 for qty 3, returned one at a time, gives
                // 3.333, 3.333 and then 10 − 6.666 = 3.334, so the pieces add up to the line total
                // exactly.
                var amount = r.Qty == remain ? line.Total - retAmt : R(line.Total * r.Qty / line.Qty);
                // Stock moves in base units: 2 packs with factor 12 post 24.
                var baseQty = r.Qty * line.Factor;
                var entry = new SaleReturnLine
                {
                    SaleLineId = line.Id, ProductId = line.ProductId, VariantId = line.VariantId,
                    NameAr = line.NameAr, NameEn = line.NameEn, Qty = r.Qty, BaseQty = baseQty, Amount = amount,
                    Condition = r.Condition, Reason = string.IsNullOrWhiteSpace(r.Reason) ? null : r.Reason.Trim(),
                    Serial = line.Serial,
                };
                ret.Lines.Add(entry);
                // Untracked products are recorded on the return with no stock movement, and
                // Restocked keeps its default.
                if (!product.TrackStock)
                    continue;
                // صالح يعود للمخزن · سليم تالف يُسجَّل إرجاعًا ثم تلفًا · تالف معيب لا يدخل المخزن.
                // تكلفته = تكلفة البند الأصليّة.
                entry.Restocked = await RestockAsync(db, locked, line, product, entry, ret.Number);
            }

            // For a void every line takes its full total minus nothing already returned, so this
            // equals the sum of the sale's line totals.
            ret.Total = ret.Lines.Sum(l => l.Amount);
            if (req.Kind == ReturnKind.Void)
                locked.Status = SaleStatus.Voided;
            db.Returns.Add(ret);
            _audit.Add(db, req.Kind == ReturnKind.Void ? "sale.voided" : "return.completed", "Sale", locked.Number,
                $"{ret.Number} {req.Kind} {ret.Total} {req.RefundMethod} · {ret.Reason}", approvedBy);
            receipt = ToReceipt(ret);
        });
        // receipt is non-null whenever the callback finished, which is when result.Ok is true.
        return result.Ok ? Result<ReturnReceipt>.Success(receipt!) : Result<ReturnReceipt>.Fail(result.ErrorKey);
    }

    /// <summary>ضبط المخزن للبند حسب الحالة — يُرجع هل عاد للبيع. التالف المعيب لا يعود.</summary>
    private async Task<bool> RestockAsync(IAppDbContext db, Sale sale, SaleLine line, Product product,
        SaleReturnLine rl, string number)
    {
        // A serial-tracked line with a serial moves exactly one unit, whatever BaseQty says. A
        // line without a serial falls through to the quantity path below.
        if (product.Tracking == TrackingType.Serial)
        {
            var serialNo = line.Serial;
            if (serialNo is not null)
            {
                // The serial must exist for this product, or the whole return fails.
                var serial = await db.SerialNumbers.FirstOrDefaultAsync(
                    s => s.ProductId == product.Id && s.Serial == serialNo)
                    ?? throw new StockRuleException("err.serial.invalid");
                serial.UpdatedAtUtc = _clock.UtcNow;
                switch (rl.Condition)
                {
                    // A good unit goes back in stock at the line's original unit cost.
                    case ReturnCondition.Good:
                        serial.Status = SerialStatus.InStock;
                        await _ledger.PostAsync(db, product.Id, line.VariantId, null, serial.Id, 1, MovementType.Return,
                            line.UnitCost, rl.Reason, number, false);
                        return true;
                    // A defective unit is only marked and posts no movement.
                    case ReturnCondition.Defective:
                        serial.Status = SerialStatus.Defective;
                        return false;
                    // Any other condition posts a return and then a matching damage movement, so
                    // stock nets to zero but both steps are recorded.
                    default:
                        serial.Status = SerialStatus.Damaged;
                        await _ledger.PostAsync(db, product.Id, line.VariantId, null, serial.Id, 1, MovementType.Return,
                            line.UnitCost, rl.Reason, number, false);
                        await _ledger.PostAsync(db, product.Id, line.VariantId, null, serial.Id, -1, MovementType.Damage,
                            line.UnitCost, $"{number} {rl.Condition}", number, false);
                        return false;
                }
            }
        }
        // Defective goods without a serial never enter stock.
        if (rl.Condition == ReturnCondition.Defective)
            return false;
        // اللوط = لوط أوّل حركة بيع للبند في الفاتورة الأصلية.
        int? batchId = null;
        // Takes the batch of the first sale movement (lowest id) that this sale's number left for
        // the product and variant; if none is found, batchId stays null.
        if (product.Tracking == TrackingType.Batch)
            batchId = await db.StockMovements
                .Where(m => m.DocumentRef == sale.Number && m.ProductId == product.Id
                            && m.VariantId == line.VariantId && m.Type == MovementType.Sale)
                .OrderBy(m => m.Id).Select(m => m.BatchId).FirstOrDefaultAsync();
        // The return movement uses the original line cost, not a current cost.
        await _ledger.PostAsync(db, product.Id, line.VariantId, batchId, null, rl.BaseQty, MovementType.Return,
            line.UnitCost, rl.Reason, number, false);
        if (rl.Condition == ReturnCondition.Good)
            return true;
        // A condition other than good is written off straight away with an equal negative damage
        // movement.
        await _ledger.PostAsync(db, product.Id, line.VariantId, batchId, null, -rl.BaseQty, MovementType.Damage,
            line.UnitCost, $"{number} {rl.Condition}", number, true);
        return false;
    }

    private static ReturnReceipt ToReceipt(SaleReturn r) => new(
        r.Id, r.Number, r.Kind, r.SaleNumber, r.AtUtc, r.TerminalCode, r.CashierName, r.ApprovedByName, r.ApprovalMethod,
        r.Reason, r.Lines.Select(l => new ReturnReceiptLine(l.NameAr, l.NameEn, l.Serial, l.Qty, l.Amount, l.Condition, l.Reason)).ToList(),
        r.Total, r.RefundMethod, r.RefundReference);

    /// <summary>مُنشئ إشعار المرتجع/الإلغاء — لإعادة الطباعة (صلاحية reports.view أو pos.sell).</summary>
    public async Task<ReturnReceipt?> ReceiptAsync(Guid id)
    {
        // Either reports.view or pos.sell is enough to reprint.
        if (!_session.Has("reports.view") && !_session.Has("pos.sell"))
            return null;
        await using var db = _factory.Create();
        var r = await db.Returns.AsNoTracking().Include(x => x.Lines).FirstOrDefaultAsync(x => x.Id == id);
        return r is null ? null : ToReceipt(r);
    }

    /// <summary>سجل المرتجعات (أحدث 500، مع تصفية بالتاريخ والنص).</summary>
    public async Task<IReadOnlyList<ReturnRow>> ListAsync(DateTime? fromUtc, DateTime? toUtc, string? text)
    {
        if (!_session.Has("reports.view"))
            return Array.Empty<ReturnRow>();
        await using var db = _factory.Create();
        var q = db.Returns.AsNoTracking().AsQueryable();
        // The from bound is inclusive and the to bound exclusive.
        if (fromUtc.HasValue) q = q.Where(r => r.AtUtc >= fromUtc.Value);
        if (toUtc.HasValue) q = q.Where(r => r.AtUtc < toUtc.Value);
        if (!string.IsNullOrWhiteSpace(text))
        {
            var t = text.Trim();
            // Free text matches a substring of the return number, the sale number, the cashier
            // name or the approver name.
            q = q.Where(r => r.Number.Contains(t) || r.SaleNumber.Contains(t) || r.CashierName.Contains(t) || r.ApprovedByName.Contains(t));
        }
        // Newest first and capped at 500 rows; the last flag is true once an exchange credit has
        // been spent on a sale.
        return await q.OrderByDescending(r => r.AtUtc).Take(500).Select(r => new ReturnRow(
            r.Id, r.Number, r.Kind, r.SaleNumber, r.AtUtc, r.CashierName, r.ApprovedByName, r.Total, r.RefundMethod,
            r.ExchangeSaleId != null)).ToListAsync();
    }

    /// <summary>بحث رصيد الاستبدال برقمه (مرتجع لم يُؤت له ببديل بعد) — يُعاد الرقم بالضبط.</summary>
    public async Task<ExchangeCredit?> CreditAsync(string number)
    {
        await using var db = _factory.Create();
        var n = (number ?? "").Trim().ToUpperInvariant();
        // Only exchange returns not yet linked to a sale count as usable credit.
        return await db.Returns.AsNoTracking()
            .Where(r => r.Number == n && r.Kind == ReturnKind.Exchange && r.ExchangeSaleId == null)
            .Select(r => new ExchangeCredit(r.Id, r.Number, r.Total))
            .FirstOrDefaultAsync();
    }

    /// <summary>صرف رصيد استبدال لم يُستعمل بعد بطريقة غير الرصيد: يتحوّل المرتجع إلى استرداد على الوردية المفتوحة.</summary>
    public async Task<Result> RefundCreditAsync(string number, PaymentMethod method)
    {
        if (!_session.Has("pos.sell"))
            return Result.Fail("err.permission");
        // Paying credit out as credit would change nothing, so that method is refused.
        if (method == PaymentMethod.Credit)
            return Result.Fail("err.return.method");
        // The context is disposed in the finally block, so it is released on every return path.
        var db = _factory.Create();
        try
        {
            var n = (number ?? "").Trim().ToUpperInvariant();
            // Tracked query, so the field changes below are saved by SaveChangesAsync.
            var ret = await db.Returns.FirstOrDefaultAsync(
                r => r.Number == n && r.Kind == ReturnKind.Exchange && r.ExchangeSaleId == null);
            if (ret is null)
                return Result.Fail("err.return.creditGone");
            var shift = await db.Shifts.FirstOrDefaultAsync(s => s.TerminalCode == _session.TerminalCode && s.Status == ShiftStatus.Open);
            if (shift is null)
                return Result.Fail("err.shift.none");
            // Once the kind is no longer Exchange, CreditAsync and this method stop finding the
            // credit, and the refund is counted on the current open shift.
            ret.Kind = ReturnKind.Refund;
            ret.RefundMethod = method;
            ret.ShiftId = shift.Id;
            // No approver is recorded for this action.
            _audit.Add(db, "return.credit.refunded", "Sale", ret.SaleNumber, $"{ret.Number} {ret.Total} {method}", null);
            await db.SaveChangesAsync();
            return Result.Success;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }
}
