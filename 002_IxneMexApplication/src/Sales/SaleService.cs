/*
 * Rings up till sales and posts them against stock and the books. A live sale goes through
 * CompleteAsync: CheckPayments splits the tender into cash due, change and non-cash, then one
 * StockLedger.RunAsync closure numbers the sale from the terminal counter, costs its lines from
 * the products, has DeductAsync take each stock-tracked line off a serial, batches or the plain
 * balance, and records payments and exchange credits. An offline sale is built with no database
 * access by PrepareOffline. It is later screened by CheckOffline and posted by PostOfflineAsync,
 * which reuses Clone and DeductAsync under the same ledger. ReceiptAsync, ListAsync and StatsAsync
 * are read-only queries, each gated by a session permission.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Application.Catalog;
using IxneMex.Application.Common;
using IxneMex.Application.Inventory;
using IxneMex.Application.Platform;
using IxneMex.Application.Security;
using IxneMex.Domain.Catalog;
using IxneMex.Domain.Inventory;
using IxneMex.Domain.Sales;

namespace IxneMex.Application.Sales;

/// <summary>
/// Holds no state between calls: every method opens its own context from factory or runs inside
/// StockLedger.RunAsync, and the session supplies the user, terminal and permissions that each
/// check reads.
/// </summary>
public sealed class SaleService(IAppDbContextFactory factory, ISessionContext session, AuditService audit,
                                StockLedger ledger, IClock clock)
{
    /// <summary>Rings a sale at this terminal: numbers it from the terminal's counter, records its lines and
    /// payments and takes the goods off the shelf, all inside one stock transaction.</summary>
    public async Task<Result<SaleReceipt>> CompleteAsync(Cart cart, IReadOnlyList<PaymentInput> payments)
    {
        // Checked before the cart or payments are looked at, so a user without the permission
        // learns nothing about why a sale would fail.
        if (!session.Has("pos.sell")) return Result<SaleReceipt>.Fail("err.permission");
        // The UI checks first, but the till is the only door a sale can pass, and on a half-wired device
        // "every caller checks first" is not a control.
        if (cart.IsEmpty) return Result<SaleReceipt>.Fail("err.cart.empty");

        // The total is taken from the cart's own Totals; the lines are not summed again here.
        var total = cart.Totals.Total;
        // Example: total 100 paid with a card of 30 and cash of 80 gives 10 change, 30 non-cash,
        // 80 cash given and 70 cash due.
        var check = CheckPayments(total, payments);
        if (check.Error is not null) return Result<SaleReceipt>.Fail(check.Error);
        // Positional deconstruction follows the record's order: Error, Change, NonCash, CashGiven,
        // CashDue, CreditExcess.
        var (_, change, nonCash, cashGiven, cashDue, creditExcess) = check;

        // Set inside the closure; read only when the transaction went through.
        SaleReceipt? receipt = null;
        // The closure abandons the sale by throwing a StockRuleException with an error key, and
        // that key comes back as result.ErrorKey.
        var result = await StockLedger.RunAsync(factory, async db =>
        {
            // The sale keeps the cart's id, so a second submit of the same cart fails here instead
            // of ringing the goods up twice.
            if (await db.Sales.AnyAsync(s => s.Id == cart.Id))
                throw new StockRuleException("err.sale.duplicate");

            // The terminal must have an open shift, and that shift must belong to the signed-in
            // user (checked next).
            var shift = await db.Shifts.FirstOrDefaultAsync(s => s.TerminalCode == session.TerminalCode
                && s.Status == ShiftStatus.Open)
                ?? throw new StockRuleException("err.shift.none");
            // A shift opened by another cashier must not carry this sale: every sum downstream is per shift.
            if (shift.UserId != session.User.Id)
                throw new StockRuleException("err.shift.otherUser");

            // The invoice number is handed out by the database, not by us: a @@IDENTITY read back per device
            // would be ours only by luck (triggers, replication, a second connection).
            var number = (await db.Database.SqlQueryRaw<long>(
                "UPDATE Terminals SET NextInvoiceNumber = NextInvoiceNumber + 1 OUTPUT deleted.NextInvoiceNumber AS [Value] WHERE Code = {0}",
                session.TerminalCode ?? "").ToListAsync()).Single();

            string? customerName = null;
            // Only an existing, active customer is accepted; an unknown or inactive id fails the
            // sale. The name is used only on the receipt.
            if (cart.CustomerId is int cid)
                customerName = await db.Customers.Where(c => c.Id == cid && c.IsActive).Select(c => c.Name).FirstOrDefaultAsync()
                    ?? throw new StockRuleException("err.customer.notFound");

            // The invoice number read above is the counter's value before its increment (OUTPUT
            // deleted), and Single needs exactly one matching terminal row. The counter is padded
            // to six digits, so 42 at terminal T1 becomes T1-000042; a counter past 999999 just
            // prints more digits.
            var sale = new Sale
            {
                Id = cart.Id,                       // the same id the worksheet row carried: the sale never changes identity
                Number = $"{session.TerminalCode}-{number:000000}",
                TerminalCode = session.TerminalCode ?? "",
                ShiftId = shift.Id,
                CashierId = session.User.Id,
                CashierName = session.User.FullName,
                CustomerId = cart.CustomerId,
                ShareholderNo = cart.ShareholderNo,
                Status = SaleStatus.Completed,
                Subtotal = cart.Totals.Subtotal,
                LineDiscounts = cart.Totals.LineDiscounts,
                InvoiceDiscount = cart.Totals.InvoiceDiscount,
                Tax = cart.Totals.Tax,
                TaxIncluded = cart.Totals.TaxIncluded,
                Total = total,
                Paid = nonCash + cashGiven,
                Change = change,
                AtUtc = clock.UtcNow
            };

            // The cart's UnitCost was copied off the product when the line was added; profit reads the line,
            // so the cost is settled here, inside the inventory lock, not trusted to the worksheet.
            var productIds = cart.Lines.Select(l => l.Item.ProductId).Distinct().ToList();
            // Products are only read, for Cost, TrackStock and Tracking, so they are not tracked
            // by the context.
            var products = await db.Products.AsNoTracking()
                .Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

            // Line numbers start at 1 and follow the cart's order; the receipt sorts lines by
            // them.
            var lineNo = 0;
            foreach (var l in cart.Lines)
            {
                // A cart line whose product no longer exists fails the whole sale.
                var product = products.GetValueOrDefault(l.Item.ProductId)
                    ?? throw new StockRuleException("err.cart.notFound");
                var saleLine = NewLine(l, ++lineNo);
                saleLine.UnitCost = product.Cost;
                sale.Lines.Add(saleLine);
            }
            // Cost is counted in base units: 2 boxes with factor 12 at a unit cost of 0.5 make
            // BaseQty 24, so 12.
            sale.CostTotal = sale.Lines.Sum(x => x.UnitCost * x.BaseQty);
            // Deductions run in a fixed product-then-variant order, so two sales that share
            // products reach their stock rows in the same order.
            foreach (var line in sale.Lines.OrderBy(x => x.ProductId).ThenBy(x => x.VariantId))
            {
                // The indexer cannot miss: every line's product was confirmed in the loop above.
                var p = products[line.ProductId];
                if (!p.TrackStock) continue;           // a service or an open product has nothing to deduct
                await DeductAsync(db, p, line, sale.Number);
            }

            // The cash due is spread over the cash payments in order. With 100 due and notes of 50
            // and 70, the first keeps 50, the second keeps 50 of its 70 tendered, and the 20 over
            // is the change.
            var toCash = cashDue;
            foreach (var pay in payments)
            {
                if (pay.Method == PaymentMethod.Cash)
                {
                    var used = Math.Min(pay.Amount, toCash); toCash -= used;
                    sale.Payments.Add(new SalePayment
                    {
                        Method = pay.Method, Amount = used, Tendered = pay.Amount,   // what the drawer keeps vs what changed hands
                        Reference = pay.Reference
                    });
                }
                else if (pay.Method == PaymentMethod.Credit)
                {
                    // A credit is the exchange leg: it must name an unused credit return of exactly this amount,
                    // which is then tied to this sale.
                    var credit = await db.Returns.FirstOrDefaultAsync(r => r.Number == pay.Reference
                        && r.Kind == ReturnKind.Exchange && r.ExchangeSaleId == null)
                        ?? throw new StockRuleException("err.return.creditGone");
                    // Only an exact match is accepted; a credit cannot be part-used here. A credit
                    // already tied to this sale by an earlier payment is still tracked here
                    // unsaved, so the query finds it again; it is refused, not counted twice.
                    if (credit.Total != pay.Amount || credit.ExchangeSaleId is not null)
                        throw new StockRuleException("err.return.creditGone");
                    // Once tied to a sale, the credit no longer matches the ExchangeSaleId == null
                    // query above, so it cannot be redeemed again.
                    credit.ExchangeSaleId = sale.Id;
                    sale.Payments.Add(new SalePayment
                    {
                        Method = pay.Method, Amount = pay.Amount, Tendered = pay.Amount, Reference = credit.Number
                    });
                }
                else
                {
                    // Card and other methods are recorded at face value; their reference is
                    // trimmed to at most 60 characters, or null if blank.
                    sale.Payments.Add(new SalePayment
                    {
                        Method = pay.Method, Amount = pay.Amount, Tendered = pay.Amount, Reference = Trim(pay.Reference)
                    });
                }
            }
            // Example: a credit of 130 on a total of 100 adds a cash row of -30, so the drawer
            // pays out the difference and the payment rows sum to the total.
            if (creditExcess > 0)      // credit above the total goes back to the customer as cash
                sale.Payments.Add(new SalePayment
                {
                    Method = PaymentMethod.Cash, Amount = -creditExcess, Tendered = 0, Reference = "exchange difference"
                });

            // Lines and payments were added through the sale's own collections, so they are added
            // with it.
            db.Sales.Add(sale);

            // The audit entry goes through the same context as the sale and its stock movements.
            audit.Add(db, "sale.completed", "Sale", sale.Number,
                $"{sale.Total} · {string.Join("+", payments.Select(x => x.Method))}", null, null);
            // Built from the in-memory sale, so the receipt needs no second read.
            receipt = ToReceipt(sale, customerName);
        });

        // receipt is set only when the closure ran to its end, which is when result.Ok holds.
        return result.Ok ? Result<SaleReceipt>.Success(receipt!) : Result<SaleReceipt>.Fail(result.ErrorKey);
    }

    /// <summary>Whether the payments cover the total — and why a change or shortfall is wanted.
    /// Change comes out of the cash the customer handed over; on a card, or with notes and a card
    /// that overshoot, there is nothing to take it out of and the cashier is asked to adjust.</summary>
    private static PaymentCheck CheckPayments(decimal total, IReadOnlyList<PaymentInput> payments)
    {
        // An empty payment list or any zero or negative amount is refused outright.
        if (payments.Count == 0 || payments.Any(p => p.Amount <= 0)) return new PaymentCheck("err.pay.amount");

        var credit = payments.Where(p => p.Method == PaymentMethod.Credit).Sum(p => p.Amount);  // exchange credit
        var cash = payments.Where(p => p.Method == PaymentMethod.Cash).Sum(p => p.Amount);      // change comes out of it
        // Here change means the exchange credit left over after the total, not cash change.
        var change = Math.Max(0, credit - total);                                      // the credit the total does not use
        // charged is what remains after the credit that was actually used: credit 30 on a total of
        // 100 leaves 70.
        var charged = total - (credit - change);
        var nonCash = payments.Where(p => p.Method is not (PaymentMethod.Cash or PaymentMethod.Credit)).Sum(p => p.Amount);

        // A credit that already covers the total leaves nothing for cash or another method to pay.
        if (change > 0 && (nonCash > 0 || cash > 0)) return new PaymentCheck("err.pay.notNeeded");

        // A card cannot pay more than is charged, because there would be no cash to give change
        // from.
        if (nonCash > charged) return new PaymentCheck("err.pay.cardTooMuch");
        var cashDue = charged - nonCash;
        if (cash < cashDue)
            return new PaymentCheck("err.pay.notEnough");
        // Cash handed over when the credit and cards already cover everything is refused rather
        // than kept as change.
        if (cashDue == 0 && cash > 0) return new PaymentCheck("err.pay.notNeeded");
        // Example with only credit: credit 130 on a total of 100 gives change 30 (0 - 0 + 30),
        // NonCash 100 (0 + 130 - 30), CashGiven 0, CashDue 0 and CreditExcess 30.
        return new PaymentCheck(null, cash - cashDue + change, nonCash + credit - change,
            cash, cashDue, change);
    }

    /// <summary>
    /// Builds a receipt from a sale already in hand with no database read; the caller supplies the
    /// customer name.
    /// </summary>
    public static SaleReceipt Receipt(Sale s, string? customerName) => ToReceipt(s, customerName);

    /// <summary>Copies the worksheet row into the persisted one. UnitCost is settled under the lock instead,
    /// when the product is read anyway for the deductions.</summary>
    private static SaleLine NewLine(CartLine l, int lineNo) => new()
    {
        LineNo = lineNo, ProductId = l.Item.ProductId, VariantId = l.Item.VariantId,
        NameAr = l.Item.NameAr + (l.Item.VariantText is null ? "" : " — " + l.Item.VariantText),
        NameEn = l.Item.NameEn + (l.Item.VariantText is null ? "" : " — " + l.Item.VariantText),
        Sku = l.Item.Sku, Code = l.Code, UnitCode = l.UnitCode, Factor = l.Factor,
        Qty = l.Qty, BaseQty = l.Qty * l.Factor,
        UnitPrice = l.UnitPrice, ListPrice = l.ListPrice, Discount = l.Discount,
        InvoiceDiscountShare = l.InvoiceDiscountShare,
        Net = l.Net, TaxPercent = l.Item.TaxPercent, TaxInclusive = l.Item.TaxInclusive,
        Tax = l.Tax, Total = l.Total, Serial = l.Serial
    };

    /// <summary>Offline leg — on the caller's thread, never inside the ledger: builds the sale
    /// from the same CheckPayments the live path uses, but takes NO lock, touches NO row, and takes
    /// its shift and customer at face value (both checked again under the lock when POSTED).</summary>
    public Result<Sale> PrepareOffline(Cart cart, IReadOnlyList<PaymentInput> payments, int shiftId, string number)
    {
        // The same permission and empty-cart gates as the live path, without touching the
        // database.
        if (!session.Has("pos.sell")) return Result<Sale>.Fail("err.permission");
        if (cart.IsEmpty) return Result<Sale>.Fail("err.cart.empty");
        // Credit is refused offline, because redeeming it needs the Returns row that only
        // CompleteAsync looks up and ties to the sale.
        if (payments.Any(p => p.Method == PaymentMethod.Credit)) return Result<Sale>.Fail("err.offline.credit");
        var total = cart.Totals.Total;
        // The same tender rules as a live sale, so a valid offline sale later passes
        // CheckOffline's payment sum.
        var check = CheckPayments(total, payments);
        if (check.Error is not null) return Result<Sale>.Fail(check.Error);

        // The number and shift are taken as given. UnitCost and CostTotal stay unset until
        // PostOfflineAsync costs the lines from the products.
        var sale = new Sale
        {
            Id = cart.Id, Number = number, TerminalCode = session.TerminalCode ?? "", ShiftId = shiftId,
            CashierId = session.User.Id, CashierName = session.User.FullName,
            CustomerId = cart.CustomerId, ShareholderNo = cart.ShareholderNo,
            Status = SaleStatus.Completed,
            Subtotal = cart.Totals.Subtotal, LineDiscounts = cart.Totals.LineDiscounts,
            InvoiceDiscount = cart.Totals.InvoiceDiscount, Tax = cart.Totals.Tax,
            TaxIncluded = cart.Totals.TaxIncluded, Total = total,
            Paid = check.NonCash + check.CashGiven, Change = check.Change, AtUtc = clock.UtcNow
        };
        var lineNo = 0;
        foreach (var l in cart.Lines) sale.Lines.Add(NewLine(l, ++lineNo));
        // Cash amounts are cut to the cash due, exactly as in CompleteAsync, so the payment
        // amounts sum to the total.
        var cashDue = check.CashDue;
        foreach (var pay in payments) if (pay.Method == PaymentMethod.Cash)
        {
            var used = Math.Min(pay.Amount, cashDue); cashDue -= used;
            sale.Payments.Add(new SalePayment { Method = pay.Method, Amount = used, Tendered = pay.Amount, Reference = pay.Reference });
        }
        else sale.Payments.Add(new SalePayment { Method = pay.Method, Amount = pay.Amount, Tendered = pay.Amount, Reference = Trim(pay.Reference) });
        return Result<Sale>.Success(sale);
    }

    /// <summary>
    /// The JSON round trip copies the sale together with its lines and payments.
    /// </summary>
    private static Sale Clone(Sale s)
    {
        // A detached copy, so the queued object the caller handed over is never tracked or changed.
        var sale = JsonSerializer.Deserialize<Sale>(JsonSerializer.Serialize(s))!;
        // Zero ids let the database assign new keys, and every child is pointed at the sale's own
        // id.
        foreach (var l in sale.Lines) { l.Id = 0; l.SaleId = s.Id; }
        foreach (var p in sale.Payments) { p.Id = 0; p.SaleId = s.Id; }
        return sale;
    }

    /// <summary>POSTED duplicates are no-ops, never amendments (upload is at-most-once). On success returns
    /// true; a duplicate returns false so the upload job does not export it a second time.</summary>
    public async Task<Result<bool>> PostOfflineAsync(Sale offline)
    {
        // A row uploaded by a device we did not vet must lose whatever is wrong with it before any book is
        // moved: a negative line would walk the warehouse in the wrong direction, a payment that never
        // covered the total would come out "completed", Change < 0 is impossible on every till, an unknown
        // method has no place in the reports, and a sale whose number is not its own terminal's would make
        // that terminal hand out the same invoice number twice. Audited, because a device that sends one
        // once sends it every night.
        var flaw = CheckOffline(offline);
        // A rejected sale moves no stock. The audit entry is saved on its own context, because
        // there is no ledger transaction to join.
        if (flaw is not null)
        {
            await using var log = factory.Create();
            audit.Add(log, "sale.offline.rejected", "Sale", offline.Number,
                $"{flaw} · {offline.Total} · till {offline.TerminalCode} · shift {offline.ShiftId}");
            await log.SaveChangesAsync();
            return Result<bool>.Fail("err.offline.invalid");
        }
        // Stays false when the sale already exists, so the duplicate answers Success(false).
        var posted = false;
        var result = await StockLedger.RunAsync(factory, async db =>
        {
            // A row that made it into POSTED must not make it again — and a second device that already
            // posted the same uploaded row has to be answered without the inventory being moved twice.
            if (await db.Sales.AnyAsync(s => s.Id == offline.Id)) return;

            // The shift on the queued row has to be one this terminal and this cashier actually opened.
            if (!await db.Shifts.AnyAsync(s => s.Id == offline.ShiftId
                && s.TerminalCode == offline.TerminalCode && s.UserId == offline.CashierId))
                throw new StockRuleException("err.offline.invalid");

            // A live sale rung in the meantime can already hold this number; the unique index would then
            // fail the whole upload, so the offline sale takes a suffix from its own id instead.
            var sale = Clone(offline);
            // Example: if T1-X0001 is taken, the sale becomes T1-X0001- plus the first four hex
            // digits of its id.
            if (await db.Sales.AnyAsync(s => s.Number == sale.Number))
                sale.Number = $"{sale.Number}-{sale.Id.ToString("N")[..4]}";
            // A customer removed since the device went offline posts anonymous: the goods still leave the
            // shelf and the cash still comes in.
            if (sale.CustomerId is int cid &&
                !await db.Customers.AnyAsync(c => c.Id == cid))
                sale.CustomerId = null;

            // A second shift check inside the lock, against the id carried by the clone.
            if (!await db.Shifts.AnyAsync(s => s.Id == sale.ShiftId))
                throw new StockRuleException("err.offline.shift");

            // Products are read without tracking, only for their cost and tracking rules.
            var productIds = sale.Lines.Select(l => l.ProductId).Distinct().ToList();
            var products = await db.Products.AsNoTracking().Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id);

            // A serial that is no longer in stock is logged for review rather than refusing the whole
            // evening's uploads.
            foreach (var l in sale.Lines) l.UnitCost = products.GetValueOrDefault(l.ProductId)?.Cost ?? 0;
            // A line whose product is gone is costed at 0, and CostTotal counts it that way.
            sale.CostTotal = sale.Lines.Sum(x => x.UnitCost * x.BaseQty);
            // The same product/variant order as the live path.
            foreach (var line in sale.Lines.OrderBy(x => x.ProductId).ThenBy(x => x.VariantId))
            {
                // Lines whose product is missing or not stock-tracked move no stock.
                if (!products.TryGetValue(line.ProductId, out var p) || !p.TrackStock) continue;
                // Checked here because DeductAsync would throw on a missing serial and fail the
                // whole post; this line is logged and skipped instead.
                if (p.Tracking == TrackingType.Serial && !await db.SerialNumbers.AnyAsync(s => s.ProductId == p.Id
                    && s.Serial == line.Serial && s.Status == SerialStatus.InStock))
                {
                    audit.Add(db, "sale.offline.posted", "Sale", sale.Number,
                        $"serial {line.Serial} of {line.Sku} was not in stock — check it");
                    continue;
                }
                // Batch and plain lines may drive a balance negative, as in a live sale.
                await DeductAsync(db, p, line, sale.Number);
            }
            // The cloned sale is what gets stored; the object passed in is left untouched.
            db.Sales.Add(sale);
            audit.Add(db, "sale.offline.posted", "Sale", sale.Number,
                $"{sale.Total} sold {sale.AtUtc:yyyy-MM-dd HH:mm} UTC by {sale.CashierName}");
            // Set last, so it is true only when the closure reached its end.
            posted = true;
        });
        // A failure inside the closure returns its error key, and posted is not reported.
        return result.Ok ? Result<bool>.Success(posted) : Result<bool>.Fail(result.ErrorKey);
    }

    /// <summary>The structural checks a queued sale has to pass before PostOfflineAsync will move a warehouse
    /// for it. Null is a clean sale; anything else is the flaw, for the rejection log.</summary>
    internal static string? CheckOffline(Sale s)
    {
        // An empty id, no lines or more than 500 lines are all reported as "lines".
        if (s.Id == Guid.Empty || s.Lines.Count == 0 || s.Lines.Count > 500) return "lines";
        // Every quantity and factor must be positive; prices, totals, tax and discount may be zero
        // but never negative.
        if (s.Lines.Any(l => l.Qty <= 0 || l.BaseQty <= 0 || l.Factor <= 0 || l.UnitPrice < 0 || l.Total < 0
            || l.Tax < 0 || l.Discount < 0)) return "negative or zero line";
        // Example: Qty 2 with Factor 12 needs BaseQty within 0.0005 of 24.
        if (s.Lines.Any(l => Math.Abs(l.BaseQty - l.Qty * l.Factor) > 0.0005m)) return "base quantity";
        // Exact decimal equality: the header total must be the plain sum of the line totals.
        if (s.Total != s.Lines.Sum(l => l.Total)) return "total does not match the lines";
        // Credit is refused here as in PrepareOffline, and a method number outside the enum fails.
        if (s.Payments.Count == 0 || s.Payments.Any(p => p.Amount <= 0
            || p.Method == PaymentMethod.Credit || !Enum.IsDefined(p.Method))) return "payments";
        // Amounts are what was kept, not what was tendered, so their sum must equal the total
        // exactly.
        if (s.Payments.Sum(p => p.Amount) != s.Total) return "payments do not cover the total";
        // The Completed status is the only one accepted.
        if (s.Change < 0 || s.Status != SaleStatus.Completed) return "change or status";
        // For terminal T1 the number must start with T1-X and be at most 15 characters long.
        if (s.TerminalCode.Length == 0 || !s.Number.StartsWith(s.TerminalCode + "-X", StringComparison.Ordinal)
            || s.Number.Length > 15) return "number";
        // A null result means no check failed.
        return null;
    }

    /// <summary>
    /// Blank or null gives null; otherwise the trimmed text is cut to 60 characters.
    /// </summary>
    private static string? Trim(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim()[..Math.Min(60, s.Trim().Length)];

    /// <summary>Takes a sold line off the shelf: the scanned serial, the batches soonest to expire first,
    /// or the plain balance.</summary>
    private async Task DeductAsync(IAppDbContext db, Product p, SaleLine line, string number)
    {
        // A serial line always removes exactly one unit: the scanned serial, which must still be
        // in stock.
        if (p.Tracking == TrackingType.Serial)
        {
            // The unit that left is the one that was scanned at this till, and no other.
            var sn = await db.SerialNumbers.FirstOrDefaultAsync(s => s.ProductId == p.Id && s.Serial == line.Serial
                && s.Status == SerialStatus.InStock)
                ?? throw new StockRuleException("err.serial.notInStock");   // "a serial was sold twice" never happens later
            // Marking the serial Sold means a later sale of the same serial fails the lookup
            // above.
            sn.Status = SerialStatus.Sold; sn.UpdatedAtUtc = clock.UtcNow;
            // The movement quantity is -1, and allowNegative is not passed for serials.
            await ledger.PostAsync(db, p.Id, line.VariantId, null, sn.Id, -1, MovementType.Sale, p.Cost, null,
                number);
            return;
        }
        // Batch lines are drawn from the batch balances in order, ending with a single
        // allowNegative post for any shortfall.
        if (p.Tracking == TrackingType.Batch)
        {
            // Earliest expiry first, undated batches last; the sort runs in the database.
            var bals = await db.StockBalances.Join(db.Batches, b => b.BatchId, bt => bt.Id, (b, bt) => new { b, bt })
                .Where(h => h.b.ProductId == p.Id && h.b.VariantId == line.VariantId)
                .OrderBy(h => h.bt.ExpiryDate == null).ThenBy(h => h.bt.ExpiryDate).ThenBy(h => h.bt.Id)
                .Select(h => new { h.b.BatchId, h.b.OnHand }).ToListAsync();
            // Works in base units, so boxes are drawn down as single units.
            var remaining = line.BaseQty;
            // Empty or negative balances are skipped but stay in bals, so the shortfall can still
            // land on the first one.
            foreach (var b in bals.Where(b => b.OnHand > 0))
            {
                // Stops once the line is covered; later batches are left alone.
                if (remaining <= 0) break;
                // Example: 10 needed, with 4 in the soonest batch, 3 in the next and 5 undated,
                // takes 4, then 3, then 3.
                var take = Math.Min(remaining, b.OnHand);
                await ledger.PostAsync(db, p.Id, line.VariantId, b.BatchId, null, -take, MovementType.Sale, p.Cost, null,
                    number);
                remaining -= take;
            }
            // With 6 on hand in total and 10 sold, 6 are drawn and -4 goes to the first batch
            // listed. If no batch balance exists at all, the batch id is null.
            if (remaining > 0)         // the rest goes onto exactly one balance, the first batch in line
                await ledger.PostAsync(db, p.Id, line.VariantId, bals.FirstOrDefault()?.BatchId, null, -remaining, MovementType.Sale, p.Cost, null,
                    number, allowNegative: true);
            return;
        }
        // Untracked-by-serial-or-batch stock is one plain balance, which may go negative.
        await ledger.PostAsync(db, p.Id, line.VariantId, null, null, -line.BaseQty, MovementType.Sale,
            p.Cost, null, number, allowNegative: true);
    }

    /// <summary>
    /// Each receipt line shows the line discount plus its share of the invoice discount, and the
    /// header shows both discounts together.
    /// </summary>
    private static SaleReceipt ToReceipt(Sale s, string? customerName) => new(
        s.Id, s.Number, s.AtUtc, s.TerminalCode, s.CashierName, customerName, s.ShareholderNo,
        s.Lines.OrderBy(l => l.LineNo).Select(l => new ReceiptLine(
            l.NameAr, l.NameEn, l.Serial,
            l.Qty, l.UnitCode, l.UnitPrice, l.Discount + l.InvoiceDiscountShare, l.Total)).ToList(),
        s.Subtotal, s.LineDiscounts + s.InvoiceDiscount, s.Tax, s.TaxIncluded, s.Total,
        s.Payments.Select(p => new ReceiptPayment(p.Method, p.Amount, p.Tendered, p.Reference)).ToList(),
        s.Change, s.Status);

    /// <summary>
    /// Returns null both without permission and for an unknown id, so the caller cannot tell the
    /// two apart.
    /// </summary>
    public async Task<SaleReceipt?> ReceiptAsync(Guid id)
    {
        if (!session.Has("reports.view") && !session.Has("pos.sell")) return null;
        await using var db = factory.Create();
        // Lines and payments are loaded with the sale, because ToReceipt reads both.
        var s = await db.Sales.AsNoTracking().Include(x => x.Lines).Include(x => x.Payments).FirstOrDefaultAsync(x => x.Id == id);
        if (s is null) return null;
        // Unlike CompleteAsync, this lookup does not filter on IsActive, so an inactive customer
        // still appears by name; a deleted one gives null.
        var customerName = s.CustomerId is int cid
            ? await db.Customers.Where(c => c.Id == cid).Select(c => c.Name).FirstOrDefaultAsync() : null;
        return ToReceipt(s, customerName);
    }

    /// <summary>The newest sale rung on this terminal.</summary>
    public async Task<Guid?> LastSaleIdAsync()
    {
        // Reads only this terminal's sales, the newest by AtUtc, and returns null when there are
        // none.
        await using var db = factory.Create();
        return await db.Sales.Where(s => s.TerminalCode == session.TerminalCode)
            .OrderByDescending(s => s.AtUtc).Select(s => (Guid?)s.Id).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Returns at most take rows, newest first; the default is 500.
    /// </summary>
    public async Task<IReadOnlyList<SaleRow>> ListAsync(DateTime? fromUtc, DateTime? toUtc, string? text, int take = 500)
    {
        // Invoices, money paid and every payment method the shop takes: without this gate anyone signed in
        // could read the whole shop's sales.
        if (!session.Has("reports.view")) return [];
        await using var db = factory.Create();
        var q = db.Sales.AsNoTracking();
        // The range is half-open: from is included and to is excluded.
        if (fromUtc is DateTime f) q = q.Where(s => s.AtUtc >= f);
        if (toUtc is DateTime t) q = q.Where(s => s.AtUtc < t);
        if (!string.IsNullOrWhiteSpace(text))
        {
            // Example: T1-000042 counts as a number and is matched by prefix, while Ali goes
            // through the broad search.
            var x = text.Trim();
            // A document number is one token that starts with a letter and holds a dash; it is looked up by
            // its start. Anything else is searched across number, cashier, shareholder and customer.
            var isNumber = x.Length >= 4 && char.IsAsciiLetter(x[0]) && x.Contains('-') && !x.Contains(' ');
            if (isNumber) q = q.Where(s => s.Number.StartsWith(x));
            else q = q.Where(s => s.Number.Contains(x) || s.CashierName.Contains(x)
                || (s.ShareholderNo != null && s.ShareholderNo == x)
                || db.Customers.Any(c => c.Id == s.CustomerId && (c.Name.Contains(x) || c.Phone == x)));
        }
        // Customer names and line counts are resolved in the query. The methods are de-duplicated
        // and joined with " + " after loading.
        return (await q.OrderByDescending(s => s.AtUtc).Take(take)
            .Select(s => new
            {
                s.Id, s.Number, s.AtUtc, s.TerminalCode, s.CashierName,
                Customer = db.Customers.Where(c => c.Id == s.CustomerId).Select(c => c.Name).FirstOrDefault(),
                Lines = s.Lines.Count, s.Total, Methods = s.Payments.Select(p => p.Method).ToList(), s.Status
            })
            .ToListAsync()).Select(r => new SaleRow(r.Id, r.Number, r.AtUtc, r.TerminalCode, r.CashierName,
                r.Customer, r.Lines, r.Total, string.Join(" + ", r.Methods.Distinct()), r.Status)).ToList();
    }

    public async Task<SalesStats> StatsAsync(DateTime fromUtc, DateTime toUtc)
    {
        // Without permission, every figure is zero rather than an error.
        if (!session.Has("reports.view")) return new SalesStats(0, 0, 0, 0);
        await using var db = factory.Create();
        // Only Completed sales inside the half-open range are counted.
        var q = db.Sales.AsNoTracking().Where(s => s.AtUtc >= fromUtc && s.AtUtc < toUtc && s.Status == SaleStatus.Completed);
        var count = await q.CountAsync();
        // The nullable sums give 0 instead of failing when no sale matches.
        var total = await q.SumAsync(s => (decimal?)s.Total) ?? 0;
        var net = await q.SumAsync(s => (decimal?)(s.Total - s.Tax - s.TaxIncluded)) ?? 0;
        var cost = await q.SumAsync(s => (decimal?)s.CostTotal) ?? 0;
        // Example: 2 sales totalling 230, with 30 tax and 150 cost, give an average of 115 and a
        // profit of 50 (200 - 150), both rounded to 3 places.
        return new SalesStats(count, total, count == 0 ? 0 : Math.Round(total / count, 3), Math.Round(net - cost, 3));
    }

    /// <summary>
    /// Error is null on success; the amounts keep their 0 defaults when a check fails.
    /// </summary>
    private sealed record PaymentCheck(string? Error, decimal Change = 0m, decimal NonCash = 0m,
        decimal CashGiven = 0m, decimal CashDue = 0m, decimal CreditExcess = 0m);
}
