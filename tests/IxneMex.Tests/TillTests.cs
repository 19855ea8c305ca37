/*
 * Exercises the till's services the way the cashier screen drives them; each test runs on its own
 * Shop, opened by the administrator at till T1. The first group follows whole jobs: shifts,
 * ringing up, approvals, customers, held sales, split payments, the offline outbox, reprints,
 * drawer audit, returns and exchanges. It checks totals, stock and shift summaries with worked
 * amounts. The second group checks, by error key, the refusals those jobs rely on. Private helpers
 * at the end build services over the shop's shared database, session and clock, and create
 * cashiers, products and serial stock.
 */
using IxneMex.Application.Abstractions;
using IxneMex.Application.Catalog;
using IxneMex.Application.Platform;
using IxneMex.Application.Purchasing;
using IxneMex.Application.Sales;
using IxneMex.Application.Security;
using IxneMex.Domain.Catalog;
using IxneMex.Domain.Inventory;
using IxneMex.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace IxneMex.Tests;

/// <summary>The till's jobs (8–16), through the services as CashierViewModel calls them, and the rules they rest on.</summary>
public class TillTests
{
    /// <summary>
    /// Password CashierAsync gives the cash1 user, and the one SignInAsync uses for any name other
    /// than admin.
    /// </summary>
    private const string CashierPassword = "Cashier123";

    // ---------------------------------------------------------------- jobs

    [Fact]
    public async Task Shift_opens_sums_up_expected_cash_and_a_manager_closes_a_cashiers_shift()
    {
        // The shift below belongs to cash1, because cash1 is signed in when it is opened with 10
        // in cash.
        using var shop = await Shop.OpenAsync();
        await shop.ProductAsync("TEA", 1.5m);
        await CashierAsync(shop);
        await SignInAsync(shop, "cash1");
        Assert.Null(await shop.Shifts.CurrentAsync());
        var shift = (await shop.Shifts.OpenAsync(10)).Value!;
        await SellAsync(shop, Ring(await CatalogAsync(shop), ("TEA", 2)));
        var summary = (await shop.Shifts.SummaryAsync(shift.Id))!;
        // One sale of 2 × 1.5 = 3, paid in cash, so expected cash is 10 opening + 3 = 13.
        Assert.Equal((1, 3m, 3m, 13m), (summary.SalesCount, summary.SalesTotal, summary.CashSales, summary.ExpectedCash));

        // The manager at the same till finds the cashier's shift open and closes it for them.
        await SignInAsync(shop, "admin");
        // The admin gets cash1's shift back, so the open shift is found by till rather than by the
        // signed-in user.
        var current = (await shop.Shifts.CurrentAsync())!;
        Assert.Equal((shift.Id, "cash1"), (current.Id, current.UserName));
        var closed = await shop.Shifts.CloseAsync(current.Id, 12.5m);
        Assert.True(closed.Ok, closed.ErrorKey);
        // Counted 12.5 against an expected 13 gives a difference of −0.5, and the admin is
        // recorded as the one who closed it.
        Assert.Equal((ShiftStatus.Closed, 13m, 12.5m, -0.5m, "admin"), (closed.Value!.Shift.Status, closed.Value.ExpectedCash,
            closed.Value.CountedCash, closed.Value.Difference, closed.Value.ClosedBy));
        Assert.Null(await shop.Shifts.CurrentAsync());
    }

    [Fact]
    public async Task Ringing_up_takes_scale_labels_weights_serials_variants_and_quantity_changes()
    {
        using var shop = await Shop.OpenAsync();
        // Sets a discount limit of 10, the scale-label prefix 21 and labels that carry a weight.
        Assert.True((await shop.PosSettings.SaveAsync(new PosSettings(10, ["21"], ScaleMode.Weight))).Ok);
        // CHEESE is sold by the KG under PLU 42. SHIRT has two variants: L priced at 6, and S with
        // no price of its own.
        await ProductAsync(shop, "CHEESE", "KG", 2.5m, weighedPlu: 42);
        await ProductAsync(shop, "SHIRT", "PCS", 5m, variants: [new(null, "S", "", "", "SHIRT-S", null, true),
            new(null, "L", "", "", "SHIRT-L", 6m, true)]);
        var phone = await shop.ProductAsync("PHONE", 100, TrackingType.Serial);
        await shop.ProductAsync("TEA", 1.5m);
        // Books two serials in through a purchase, so the phone can be sold by serial.
        await ReceiveSerialsAsync(shop, phone, "AB12", "AB13");
        await shop.Shifts.OpenAsync(0);
        var catalog = await CatalogAsync(shop);
        var cart = new Cart();

        var label = catalog.Lookup(ScaleLabel.Build("21", 42, 1250));      // 1.250 kg on the label
        Assert.Equal((LookupStatus.Found, 1.25m), (label.Status, label.Qty));
        // Add is given 1, yet the label's 1.25 becomes the line quantity: cheese stock later falls
        // by 1.25 + 0.4 = 1.65.
        Assert.True(cart.Add(label, 1, null).Ok);
        var byPlu = catalog.Lookup("42");                                   // typed PLU: the till asks for the weight
        Assert.Equal(LookupStatus.NeedsWeight, byPlu.Status);
        // Acts as the till: it marks the lookup as found and passes the typed weight 0.4 as the
        // quantity.
        Assert.True(cart.Add(byPlu with { Status = LookupStatus.Found }, 0.4m, null).Ok);

        // The lower-case code still finds PHONE, so lookup ignores case.
        var serialItem = catalog.Lookup("phone");                           // the serial scanned next must be in stock
        var free = await shop.Inventory.SerialsInStockAsync(serialItem.Item!.ProductId, serialItem.Item.VariantId);
        Assert.Equal(["AB12", "AB13"], free);
        // The typed ab12 is matched against the in-stock list ignoring case, and the stored
        // spelling AB12 goes onto the line.
        Assert.True(cart.Add(serialItem, 1, free.First(s => s.Equals("ab12", StringComparison.OrdinalIgnoreCase))).Ok);

        var shirt = catalog.Lookup("SHIRT");
        Assert.Equal(LookupStatus.NeedsVariant, shirt.Status);
        var large = catalog.VariantsOf(shirt.Item!.ProductId).Single(v => v.Sku == "SHIRT-L");
        // ForItem turns the chosen variant into a lookup result the cart accepts, with the
        // variant's own price of 6.
        Assert.True(cart.Add(catalog.ForItem(large, large.Sku), 1, null).Ok);

        var tea = cart.Add(catalog.Lookup("TEA"), 2, null).Value!;
        // A second scan of the same code adds to the existing line, giving 3 teas on one line.
        Assert.Same(tea, cart.Add(catalog.Lookup("TEA"), 1, null).Value);    // the same code again adds to the line
        // Sets 5, steps up to 6, then steps back to 5.
        Assert.True(cart.SetQty(tea, 5).Ok && cart.Step(tea, 1).Ok && cart.Step(tea, -1).Ok);
        // Cheese 1.65 × 2.5 = 4.125, phone 100, shirt L 6 and tea 5 × 1.5 = 7.5 add up to 117.625.
        Assert.Equal((5m, 117.625m), (tea.Qty, cart.Totals.Total));
        cart.Remove(tea);

        var sale = await SellAsync(shop, cart);
        // Without the tea line: 117.625 − 7.5 = 110.125.
        Assert.Equal(110.125m, sale.Total);
        // AB12 has been sold, so only AB13 is left.
        Assert.Equal(["AB13"], await shop.Inventory.SerialsInStockAsync(phone, null));
        await using var db = shop.Db.Create();
        Assert.Equal(-1.65m, await db.StockBalances.Where(b => b.ProductId == label.Item!.ProductId).SumAsync(b => b.OnHand));
        Assert.Equal(-1m, await db.StockBalances.Where(b => b.VariantId == large.VariantId).SumAsync(b => b.OnHand));

        var edited = (await shop.Products.GetAsync(large.ProductId))!.Product;       // only a variant's price changes
        // Every variant, S included, is saved with the price 7.
        Assert.True((await shop.Products.SaveAsync(edited with { Variants = [.. edited.Variants.Select(v => v with { Price = 7m })] })).Ok);
        // The catalog notices the saved change and reloads, so its cached L price moves from 6 to
        // 7.
        Assert.True(await catalog.RefreshIfChangedAsync());
        Assert.Equal(7m, catalog.VariantsOf(large.ProductId).Single(v => v.Sku == "SHIRT-L").Price);
    }

    [Fact]
    public async Task A_cashier_changes_a_price_and_gives_a_large_discount_approved_by_password_and_by_card()
    {
        using var shop = await Shop.OpenAsync();
        Assert.True((await shop.PosSettings.SaveAsync(new PosSettings(10, ["21"], ScaleMode.Weight))).Ok);
        // Ten teas at 2 will give a subtotal of 18 once the price is changed to 1.8.
        await shop.ProductAsync("TEA", 2m);
        // The card id is registered with colons, spaces, dashes and lower case, and later
        // approvals with 04A1B2C3 find it. So the stored id is expected to match what Normalize
        // returns.
        Assert.True((await Cards(shop).RegisterAsync(shop.Session.User!.Id, "04:a1 b2-c3", "1234", "1234", "Admin card")).Ok);
        await CashierAsync(shop);
        await SignInAsync(shop, "cash1");
        await shop.Shifts.OpenAsync(0);
        var catalog = await CatalogAsync(shop);
        var rules = await new AuthRulesService(shop.Db, shop.Session, shop.Audit).GetAsync();
        var cart = Ring(catalog, ("TEA", 10));
        var line = cart.Lines[0];

        // The cashier lacks the right and the rule asks for a second person: a manager's password.
        Assert.True(!shop.Session.Has("pos.price.change") && rules.Requires("pos.price.change"));
        // The approver must hold the right themselves, so the cashier cannot approve their own
        // price change.
        Assert.Equal("err.approval.noPermission",
            (await Approvals(shop).ApproveAsync("cash1", CashierPassword, "pos.price.change", "TEA 2 → 1.8")).ErrorKey);
        // This password approval is the first of the two approval.granted entries counted at the
        // end.
        var byPassword = await Approvals(shop).ApproveAsync("admin", Shop.AdminPassword, "pos.price.change", "TEA 2 → 1.8");
        Assert.Equal("password", byPassword.Value!.Method);
        Assert.True(cart.SetPrice(line, 1.8m).Ok);

        // 5 % on the line is within the limit; 20 % off the invoice is past it: a manager's card and PIN.
        Assert.True(cart.Discount(line, 5, true).Ok);
        // The true argument marks a percentage. 20 % off the invoice exceeds the limit, so the
        // rule calls for an approval.
        Assert.True(20 > catalog.Settings.MaxDiscountPercent && rules.Requires("pos.discount.large"));
        // A known card with the wrong PIN fails with err.card.pin and adds no approval entry.
        Assert.Equal("err.card.pin", (await Approvals(shop).ApproveByCardAsync("04A1B2C3", "9999", "pos.discount.large", "20 %")).ErrorKey);
        var byCard = await Approvals(shop).ApproveByCardAsync(ManagerCardService.Normalize("04 A1 B2 C3")!, "1234", "pos.discount.large", "20 %");
        Assert.Equal(("admin", "card"), (byCard.Value!.UserName, byCard.Value.Method));
        Assert.True(cart.Discount(null, 20, true).Ok);

        var sale = await SellAsync(shop, cart);
        // Subtotal 10 × 1.8 = 18. The line discount of 5 % is 0.9, leaving 17.1, and the invoice
        // discount of 20 % of 17.1 is 3.42. Total discounts are 4.32, so the total is 13.68.
        Assert.Equal((18m, 4.32m, 13.68m), (sale.Subtotal, sale.Discounts, sale.Total));
        await using var db = shop.Db.Create();
        // Both grants, by password and by card, name the admin as approver.
        Assert.Equal(2, await db.AuditLog.CountAsync(a => a.Action == "approval.granted" && a.ApprovedByUserId == byCard.Value.UserId));
    }

    [Fact]
    public async Task A_new_customer_goes_onto_the_sale_with_a_shareholder_number()
    {
        using var shop = await Shop.OpenAsync();
        await shop.ProductAsync("TEA", 1.5m);
        await shop.Shifts.OpenAsync(0);
        var customers = Customers(shop);
        // The name is saved trimmed to Ali, and the search below finds the customer from part of
        // the phone number.
        Assert.True((await customers.SaveAsync(new CustomerInput(null, " Ali ", "9988 7766", "SH-7", null, true))).Ok);
        var picked = Assert.Single(await customers.SearchAsync("9988", activeOnly: true, take: 30));
        var cart = Ring(await CatalogAsync(shop), ("TEA", 1));
        (cart.CustomerId, cart.ShareholderNo) = (picked.Id, picked.ShareholderNo);

        // The sale picks up the customer and shareholder number set on the cart just above.
        var sale = await SellAsync(shop, cart);

        Assert.Equal(("Ali", "SH-7"), (sale.CustomerName, sale.ShareholderNo));
        var row = Assert.Single(await customers.SearchAsync("SH-7"));
        // The customer's history now shows the one sale of 1.5.
        Assert.Equal((1, 1.5m), (row.Sales, row.Spent));
    }

    [Fact]
    public async Task A_held_sale_is_listed_recalled_once_and_sold()
    {
        using var shop = await Shop.OpenAsync();
        await shop.ProductAsync("TEA", 1.5m);
        await shop.Shifts.OpenAsync(0);
        var catalog = await CatalogAsync(shop);
        var cart = Ring(catalog, ("TEA", 2));
        // false means an amount rather than a percentage: 2 × 1.5 − 0.5 = 2.5.
        Assert.True(cart.Discount(null, 0.5m, false).Ok);
        cart.ShareholderNo = "SH-1";
        var held = Held(shop);

        // Stores the snapshot along with the line count, total and shareholder number shown in the
        // list; the returned id is the listed row's id.
        var number = await held.HoldAsync(cart.ToSnapshot(), cart.Lines.Count, cart.Totals.Total, cart.ShareholderNo);
        var row = Assert.Single(await held.ListAsync());
        Assert.Equal((number.Value, "admin", "T1", 1, 2.5m), (row.Id, row.UserName, row.TerminalCode, row.ItemCount, row.Total));
        // Clearing the cart shows that recall rebuilds it from the snapshot alone.
        cart.Clear();

        var back = await held.RecallAsync(row.Id);
        // Restore resolves each saved line through the catalog and returns 0 here; quantity,
        // invoice discount and shareholder number all come back.
        Assert.Equal(0, cart.Restore(back.Value!, catalog.Resolve));
        Assert.Equal((2m, 0.5m, 2.5m, "SH-1"), (cart.Lines[0].Qty, cart.InvoiceDiscount, cart.Totals.Total, cart.ShareholderNo));
        // Recalling removes the held sale, so a second recall fails with err.held.gone.
        Assert.Empty(await held.ListAsync());
        Assert.Equal("err.held.gone", (await held.RecallAsync(row.Id)).ErrorKey);
        Assert.Equal(2.5m, (await SellAsync(shop, cart)).Total);
    }

    [Fact]
    public async Task A_sale_paid_by_card_and_cash_gives_change_from_the_cash()
    {
        using var shop = await Shop.OpenAsync();
        var tea = await shop.ProductAsync("TEA", 1.5m);
        var shift = (await shop.Shifts.OpenAsync(0)).Value!;
        var cart = Ring(await CatalogAsync(shop), ("TEA", 7));                  // 10.500

        // Knet covers 4 and its reference is saved trimmed. Cash covers the remaining 6.5 out of
        // the 10 tendered.
        var sale = await shop.Sales.CompleteAsync(cart, [new(PaymentMethod.Knet, 4, " 123 "), new(PaymentMethod.Cash, 10, null)]);

        Assert.True(sale.Ok, sale.ErrorKey);
        // The change of 10 − 6.5 = 3.5 comes only from the cash; the card records 4 as both amount
        // and tendered.
        Assert.Equal((10.5m, 3.5m), (sale.Value!.Total, sale.Value.Change));
        Assert.Equal([(PaymentMethod.Knet, 4m, 4m, "123"), (PaymentMethod.Cash, 6.5m, 10m, null)],
            sale.Value.Payments.Select(p => (p.Method, p.Amount, p.Tendered, p.Reference)));
        var summary = (await shop.Shifts.SummaryAsync(shift.Id))!;
        // Only the cash share counts toward expected cash: 0 opening + 6.5.
        Assert.Equal((6.5m, 4m, 6.5m), (summary.CashSales, summary.CardSales, summary.ExpectedCash));
        await using var db = shop.Db.Create();
        Assert.Equal(-7m, await db.StockBalances.Where(b => b.ProductId == tea).SumAsync(b => b.OnHand));
    }

    [Fact]
    public async Task An_offline_sale_waits_in_the_outbox_while_the_database_is_down_and_is_posted_later()
    {
        using var shop = await Shop.OpenAsync();
        var tea = await shop.ProductAsync("TEA", 1.5m);
        var shift = (await shop.Shifts.OpenAsync(0)).Value!;
        var folder = Path.Combine(Path.GetTempPath(), $"outbox-{Guid.NewGuid():N}");
        // Flip serves as both transforms, because reversing the bytes twice gives them back
        // unchanged.
        var outbox = new SaleOutbox(folder, Flip, Flip);
        try
        {
            // Offline numbers use an X series after the terminal code, separate from the T1-000001
            // series.
            var number = outbox.NextNumber(shop.Session.TerminalCode!);
            var prepared = shop.Sales.PrepareOffline(Ring(await CatalogAsync(shop), ("TEA", 1)),
                [new(PaymentMethod.Cash, 2, null)], shift.Id, number);
            outbox.Save(prepared.Value!);
            Assert.Equal(("T1-X0001", 1), (number, outbox.Count));
            // The saved file does not start with '{', so the outbox writes transformed bytes
            // rather than the raw text.
            Assert.NotEqual((byte)'{', File.ReadAllBytes(Directory.GetFiles(folder, "*.sale").Single())[0]);
            Assert.Equal("T1-X0002", new SaleOutbox(folder, Flip, Flip).NextNumber("T1"));   // the sequence outlives a restart

            // A SaleService whose every database access throws a TimeoutException.
            var down = new SaleService(new Unreachable(), shop.Session, shop.Audit, shop.Ledger, shop.Clock);
            // The predicate marks timeouts as failures to keep queued, so nothing posts and the
            // count stays 1.
            Assert.Equal(0, await new OutboxSync(outbox, down).SyncAsync(e => e is TimeoutException));
            Assert.Equal(1, outbox.Count);

            // With the working service, the queued sale posts and is removed from the folder.
            Assert.Equal(1, await new OutboxSync(outbox, shop.Sales).SyncAsync(e => e is TimeoutException));
            Assert.Equal(0, outbox.Count);
            var posted = (await shop.Sales.ReceiptAsync(prepared.Value!.Id))!;
            // The posted sale keeps its offline number; 2 paid for 1.5 leaves 0.5 change.
            Assert.Equal(("T1-X0001", 1.5m, 0.5m), (posted.Number, posted.Total, posted.Change));
            await using var db = shop.Db.Create();
            Assert.Equal(-1m, await db.StockBalances.Where(b => b.ProductId == tea).SumAsync(b => b.OnHand));
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task The_last_receipt_reprints_and_a_no_sale_drawer_opening_is_audited_with_its_approver()
    {
        using var shop = await Shop.OpenAsync();
        await shop.ProductAsync("TEA", 1.5m);
        await CashierAsync(shop);
        await SignInAsync(shop, "cash1");
        await shop.Shifts.OpenAsync(0);
        Assert.Null(await shop.Sales.LastSaleIdAsync());
        var catalog = await CatalogAsync(shop);
        await SellAsync(shop, Ring(catalog, ("TEA", 1)));
        // Moves the clock a minute on, so the second sale is also later in time.
        shop.Clock.UtcNow = shop.Clock.UtcNow.AddMinutes(1);
        var second = await SellAsync(shop, Ring(catalog, ("TEA", 3)));

        // The last sale is the 3-tea one: T1-000002, 3 × 1.5 = 4.5, with the same lines as when it
        // was sold.
        var reprint = (await shop.Sales.ReceiptAsync((await shop.Sales.LastSaleIdAsync())!.Value))!;
        Assert.Equal(("T1-000002", 4.5m), (reprint.Number, reprint.Total));
        Assert.Equal(second.Lines, reprint.Lines);

        var approver = (await Approvals(shop).ApproveAsync("admin", Shop.AdminPassword, "drawer.open", "no sale")).Value!;
        // The drawer opening is logged under the signed-in cashier, with the till code as the
        // entity and the admin as approver.
        await Hardware(shop).AuditDrawerAsync("no sale", approver.UserId);
        await using var db = shop.Db.Create();
        var entry = await db.AuditLog.SingleAsync(a => a.Action == "drawer.opened");
        Assert.Equal(("cash1", "T1", "no sale", approver.UserId), (entry.UserName, entry.EntityId, entry.Details, entry.ApprovedByUserId));
    }

    [Fact]
    public async Task Returns_refund_lines_with_approval_restock_the_serial_and_a_void_cancels_a_whole_sale()
    {
        using var shop = await Shop.OpenAsync();
        var tea = await shop.ProductAsync("TEA", 1.5m);
        var phone = await shop.ProductAsync("PHONE", 100, TrackingType.Serial);
        await ReceiveSerialsAsync(shop, phone, "AB12");
        await CashierAsync(shop);
        await SignInAsync(shop, "cash1");
        // The shift opens with 20 in cash.
        var shift = (await shop.Shifts.OpenAsync(20)).Value!;
        var catalog = await CatalogAsync(shop);
        var cart = Ring(catalog, ("TEA", 2));
        // The phone line carries serial AB12, making the cart 2 × 1.5 + 100 = 103.
        Assert.True(cart.Add(catalog.Lookup("PHONE"), 1, "AB12").Ok);
        var sold = await SellAsync(shop, cart);
        var returns = Returns(shop);

        // The number is looked up in lower case, so the search ignores case.
        var found = (await returns.FindSaleAsync(sold.Number.ToLowerInvariant()))!;
        // Asks for one unit of each line back, in good condition, as a cash refund. The approver
        // is left null, so the first attempt is refused for lack of approval.
        var refund = new ReturnRequest(found.SaleId, ReturnKind.Refund,
            [.. found.Lines.Select(l => new ReturnLineRequest(l.SaleLineId, 1, ReturnCondition.Good, null))],
            "changed mind", PaymentMethod.Cash, null, null!);
        Assert.Equal("err.return.needsApproval", (await returns.CreateAsync(refund)).ErrorKey);
        var approver = (await Approvals(shop).ApproveAsync("admin", Shop.AdminPassword, "return.approve", "refund")).Value!;
        // The same request with an approver refunds 1.5 + 100 = 101.5.
        var done = await returns.CreateAsync(refund with { Approver = approver });
        Assert.True(done.Ok, done.ErrorKey);
        Assert.Equal((101.5m, "Admin", "password"), (done.Value!.Total, done.Value.ApprovedByName, done.Value.ApprovalMethod));
        Assert.Equal(["AB12"], await shop.Inventory.SerialsInStockAsync(phone, null));   // back on the shelf, to sell again
        var again = (await returns.FindSaleAsync(sold.Number))!;
        // 101.5 has already been returned; of the 2 teas, 1 can still come back.
        Assert.Equal((101.5m, 1m), (again.AlreadyReturned, again.Lines.Single(l => l.Sku == "TEA").Remaining));

        var other = await SellAsync(shop, Ring(catalog, ("TEA", 4)));
        var voidApprover = (await Approvals(shop).ApproveAsync("admin", Shop.AdminPassword, "sale.void", "void")).Value!;
        // A void lists no lines and cancels the whole 4-tea sale of 6.
        var voided = await returns.CreateAsync(new ReturnRequest((await returns.FindSaleAsync(other.Number))!.SaleId,
            ReturnKind.Void, [], "wrong sale", PaymentMethod.Cash, null, voidApprover));
        Assert.Equal(6m, voided.Value!.Total);
        Assert.Equal(SaleStatus.Voided, (await returns.FindSaleAsync(other.Number))!.Status);

        var summary = (await shop.Shifts.SummaryAsync(shift.Id))!;
        // Two returns: cash refunds are 101.5 + 6 = 107.5, so expected cash is 20 + 103 + 6 −
        // 107.5 = 21.5.
        Assert.Equal((2, 107.5m, 21.5m), (summary.ReturnsCount, summary.CashRefunds, summary.ExpectedCash));
        await using var db = shop.Db.Create();
        // Tea: −2 and −4 sold, +1 returned in good condition, +4 from the void, leaving −1.
        Assert.Equal(-1m, await db.StockBalances.Where(b => b.ProductId == tea).SumAsync(b => b.OnHand));
    }

    [Fact]
    public async Task An_exchange_leaves_a_credit_the_next_sale_spends_and_a_pending_credit_can_be_paid_back()
    {
        using var shop = await Shop.OpenAsync();
        await shop.ProductAsync("TEA", 1.5m);
        var shift = (await shop.Shifts.OpenAsync(0)).Value!;
        var catalog = await CatalogAsync(shop);
        var returns = Returns(shop);
        // Sells 2 teas for 3 and exchanges one of them, which should leave a credit of 1.5 under
        // the return's number.
        async Task<ReturnReceipt> ExchangeAsync()
        {
            var sale = (await returns.FindSaleAsync((await SellAsync(shop, Ring(catalog, ("TEA", 2)))).Number))!;
            var r = await returns.CreateAsync(new ReturnRequest(sale.SaleId, ReturnKind.Exchange,
                [new(sale.Lines[0].SaleLineId, 1, ReturnCondition.Good, null)], "wrong size", PaymentMethod.Credit, null, null!));
            Assert.True(r.Ok, r.ErrorKey);
            return r.Value!;
        }

        var first = await ExchangeAsync();
        var credit = (await returns.CreditAsync(first.Number))!;
        Assert.Equal(1.5m, credit.Amount);
        Assert.Equal("err.return.creditGone", (await shop.Sales.CompleteAsync(Ring(catalog, ("TEA", 2)),   // one credit named twice
            [new(PaymentMethod.Credit, credit.Amount, credit.Number), new(PaymentMethod.Credit, credit.Amount, credit.Number)])).ErrorKey);
        // 3 teas cost 4.5. The credit pays 1.5, leaving 3 owed in cash; 5 is tendered, so the
        // change is 2.
        var spent = await shop.Sales.CompleteAsync(Ring(catalog, ("TEA", 3)),
            [new(PaymentMethod.Credit, credit.Amount, credit.Number), new(PaymentMethod.Cash, 5, null)]);
        Assert.True(spent.Ok, spent.ErrorKey);
        Assert.Equal(2m, spent.Value!.Change);
        // A spent credit can no longer be found.
        Assert.Null(await returns.CreditAsync(first.Number));

        var second = await ExchangeAsync();
        // Paying the second credit back in cash closes it.
        Assert.True((await returns.RefundCreditAsync(second.Number, PaymentMethod.Cash)).Ok);
        Assert.Null(await returns.CreditAsync(second.Number));
        var summary = (await shop.Shifts.SummaryAsync(shift.Id))!;
        // Cash taken is 3 for each exchange sale plus 4.5 − 1.5 = 3 for the credit sale, 9 in all.
        // Minus the 1.5 paid back, that gives 7.5.
        Assert.Equal((1, 1.5m, 7.5m), (summary.ReturnsCount, summary.CashRefunds, summary.ExpectedCash));
    }

    // ---------------------------------------------------------------- rules the jobs rest on

    [Fact]
    public async Task A_sale_is_refused_for_short_or_wrong_payments_without_the_users_own_shift_and_when_sent_twice()
    {
        using var shop = await Shop.OpenAsync();
        await shop.ProductAsync("TEA", 1.5m);
        var catalog = await CatalogAsync(shop);
        var cart = Ring(catalog, ("TEA", 2));                                    // 3.000
        // Every attempt reuses the same cart and returns only the error key, which is null on
        // success.
        async Task<string?> Pay(IReadOnlyList<PaymentInput> pays) => (await shop.Sales.CompleteAsync(cart, pays)).ErrorKey;

        // The admin has no shift open yet.
        Assert.Equal("err.shift.none", await Pay([new(PaymentMethod.Cash, 3, null)]));
        await CashierAsync(shop);
        await SignInAsync(shop, "cash1");
        await shop.Shifts.OpenAsync(0);
        Assert.Equal("err.pay.notEnough", await Pay([new(PaymentMethod.Cash, 2.5m, null)]));
        // A card payment of 3.5 is more than the 3 due.
        Assert.Equal("err.pay.cardTooMuch", await Pay([new(PaymentMethod.Visa, 3.5m, null), new(PaymentMethod.Cash, 1, null)]));
        // Visa already covers the 3, so the extra cash is refused.
        Assert.Equal("err.pay.notNeeded", await Pay([new(PaymentMethod.Visa, 3, null), new(PaymentMethod.Cash, 1, null)]));
        // A zero amount is refused even though the other payment covers the total.
        Assert.Equal("err.pay.amount", await Pay([new(PaymentMethod.Cash, 0, null), new(PaymentMethod.Cash, 3, null)]));
        // No credit with this number exists.
        Assert.Equal("err.return.creditGone", await Pay([new(PaymentMethod.Credit, 3, "RT-000009")]));
        Assert.Null(await Pay([new(PaymentMethod.Cash, 3, null)]));
        // Completing the same cart a second time counts as a duplicate, so a new cart is rung for
        // the next check.
        Assert.Equal("err.sale.duplicate", await Pay([new(PaymentMethod.Cash, 3, null)]));
        cart = Ring(catalog, ("TEA", 2));

        await SignInAsync(shop, "admin");                                       // the cashier's shift is still open here
        // The till's open shift is cash1's, so the admin may not sell on it.
        Assert.Equal("err.shift.otherUser", await Pay([new(PaymentMethod.Cash, 3, null)]));
        await using var db = shop.Db.Create();
        // Only the one successful sale was saved.
        Assert.Equal(1, await db.Sales.CountAsync());
    }

    [Fact]
    public async Task One_open_shift_per_till_and_only_its_owner_or_a_manager_closes_it_once()
    {
        using var shop = await Shop.OpenAsync();
        await CashierAsync(shop);
        // Opening cash below zero is refused.
        Assert.Equal("err.shift.opening", (await shop.Shifts.OpenAsync(-1)).ErrorKey);
        // The admin is still signed in, so this shift belongs to the admin.
        var shift = (await shop.Shifts.OpenAsync(5)).Value!;
        Assert.Equal("err.shift.alreadyOpen", (await shop.Shifts.OpenAsync(0)).ErrorKey);

        await SignInAsync(shop, "cash1");
        // A second user at the same till still meets the admin's open shift.
        Assert.Equal("err.shift.alreadyOpen", (await shop.Shifts.OpenAsync(0)).ErrorKey);
        // The cashier gets no summary of another user's shift.
        Assert.Null(await shop.Shifts.SummaryAsync(shift.Id));
        Assert.Equal("err.permission", (await shop.Shifts.CloseAsync(shift.Id, 5)).ErrorKey);

        await SignInAsync(shop, "admin");
        Assert.True((await shop.Shifts.CloseAsync(shift.Id, 5)).Ok);
        Assert.Equal("err.shift.closed", (await shop.Shifts.CloseAsync(shift.Id, 9)).ErrorKey);
        // Counted 5 against 5 opening cash with no sales gives a difference of 0.
        Assert.Equal(0m, (await shop.Shifts.SummaryAsync(shift.Id))!.Difference);
    }

    [Fact]
    public async Task The_cart_keeps_serial_and_scale_quantities_whole_units_and_discounts_within_the_price()
    {
        using var shop = await Shop.OpenAsync();
        Assert.True((await shop.PosSettings.SaveAsync(new PosSettings(10, ["21"], ScaleMode.Weight))).Ok);
        await ProductAsync(shop, "CHEESE", "KG", 2.5m, weighedPlu: 42);
        await shop.ProductAsync("PHONE", 100, TrackingType.Serial);
        await shop.ProductAsync("TEA", 1.5m);
        // Six products, P1 to P6, at price 1, one for each character of the string.
        foreach (var n in "123456") await shop.ProductAsync("P" + n, 1);
        var catalog = await CatalogAsync(shop);
        var cart = new Cart();
        // A label of 500 gives 0.5 kg of cheese, worth 1.25.
        var weighed = cart.Add(catalog.Lookup(ScaleLabel.Build("21", 42, 500)), 1, null).Value!;
        var serial = cart.Add(catalog.Lookup("PHONE"), 1, "AB12").Value!;
        var tea = cart.Add(catalog.Lookup("TEA"), 1, null).Value!;

        // A weighed line takes its quantity from the label, and it cannot be set by hand.
        Assert.Equal("err.cart.scaleQty", cart.SetQty(weighed, 2).ErrorKey);
        // A serial line stays at quantity 1.
        Assert.Equal("err.cart.serialQty", cart.Step(serial, 1).ErrorKey);
        // Stepping from 1 down to 0 is refused.
        Assert.Equal("err.cart.qty", cart.Step(tea, -1).ErrorKey);
        // PCS items take whole quantities only.
        Assert.Equal("err.stock.wholeUnits", cart.SetQty(tea, 1.5m).ErrorKey);
        // An amount of 1.6 off is more than the 1.5 line.
        Assert.Equal("err.cart.discount", cart.Discount(tea, 1.6m, false).ErrorKey);
        // More than 100 % is refused.
        Assert.Equal("err.cart.discount", cart.Discount(null, 101, true).ErrorKey);
        Assert.Equal("err.notFound", cart.Add(catalog.Lookup("NOPE"), 1, null).ErrorKey);
        // None of the refused edits changed the cart: 1.25 + 100 + 1.5 = 102.75.
        Assert.Equal(102.75m, cart.Totals.Total);
        var equal = Ring(catalog, [.. "123456".Select(n => ("P" + n, 1m))]);
        Assert.True(equal.Discount(null, 0.009m, false).Ok);                  // rounded-up shares of a small discount
        // 0.009 spread over six equal lines is 0.0015 each; every share must still land between 0
        // and 0.002.
        Assert.All(equal.Lines, l => Assert.InRange(l.InvoiceDiscountShare, 0m, 0.002m));
    }

    [Fact]
    public async Task A_serial_sells_once_and_a_card_locks_after_five_wrong_pins()
    {
        using var shop = await Shop.OpenAsync();
        var phone = await shop.ProductAsync("PHONE", 100, TrackingType.Serial);
        await ReceiveSerialsAsync(shop, phone, "AB12");
        await shop.Shifts.OpenAsync(0);
        var catalog = await CatalogAsync(shop);
        // Builds a fresh one-line cart for the same serial on each call.
        Cart Phone() { var c = new Cart(); c.Add(catalog.Lookup("PHONE"), 1, "AB12"); return c; }
        await SellAsync(shop, Phone());
        // AB12 has already been sold, so a second sale of it is refused.
        Assert.Equal("err.serial.notInStock",
            (await shop.Sales.CompleteAsync(Phone(), [new(PaymentMethod.Cash, 100, null)])).ErrorKey);

        Assert.True((await Cards(shop).RegisterAsync(shop.Session.User!.Id, "04A1B2C3", "1234", "1234", null)).Ok);
        // Five wrong PINs in a row.
        for (var i = 0; i < 5; i++) await Approvals(shop).ApproveByCardAsync("04A1B2C3", "0000", "sale.void", "void");
        // After that, even the right PIN is refused.
        Assert.Equal("err.card.locked", (await Approvals(shop).ApproveByCardAsync("04A1B2C3", "1234", "sale.void", "void")).ErrorKey);
        // Six minutes later on the test clock, the lock no longer applies.
        shop.Clock.UtcNow = shop.Clock.UtcNow.AddMinutes(6);
        Assert.True((await Approvals(shop).ApproveByCardAsync("04A1B2C3", "1234", "sale.void", "void")).Ok);
    }

    [Fact]
    public async Task A_return_stays_within_what_was_sold_a_void_needs_an_untouched_sale_and_only_an_exchange_gives_credit()
    {
        using var shop = await Shop.OpenAsync();
        await shop.ProductAsync("TEA", 1.5m);
        await shop.Shifts.OpenAsync(0);
        var sold = await SellAsync(shop, Ring(await CatalogAsync(shop), ("TEA", 2)));
        var returns = Returns(shop);
        var sale = (await returns.FindSaleAsync(sold.Number))!;
        // Builds a request for one line of the 2-tea sale with no approver. The valid refund below
        // succeeds this way while the admin is signed in.
        ReturnRequest Return(ReturnKind kind, decimal qty, PaymentMethod method) => new(sale.SaleId, kind,
            [new(sale.Lines[0].SaleLineId, qty, ReturnCondition.Good, null)], "reason", method, null, null!);

        // An exchange must be paid out as credit, and a refund may not be.
        Assert.Equal("err.return.method", (await returns.CreateAsync(Return(ReturnKind.Exchange, 1, PaymentMethod.Cash))).ErrorKey);
        Assert.Equal("err.return.method", (await returns.CreateAsync(Return(ReturnKind.Refund, 1, PaymentMethod.Credit))).ErrorKey);
        // 3 is more than the 2 sold.
        Assert.Equal("err.return.tooMuch", (await returns.CreateAsync(Return(ReturnKind.Refund, 3, PaymentMethod.Cash))).ErrorKey);
        Assert.True((await returns.CreateAsync(Return(ReturnKind.Refund, 1, PaymentMethod.Cash))).Ok);
        // Only 1 remains after the refund of 1.
        Assert.Equal("err.return.tooMuch", (await returns.CreateAsync(Return(ReturnKind.Refund, 2, PaymentMethod.Cash))).ErrorKey);
        // A sale that already has a return against it can no longer be voided.
        Assert.Equal("err.return.voidAfterReturn", (await returns.CreateAsync(Return(ReturnKind.Void, 0, PaymentMethod.Cash))).ErrorKey);
        // No exchange was made, so there is no credit to pay back.
        Assert.Equal("err.return.creditGone", (await returns.RefundCreditAsync("RT-000001", PaymentMethod.Cash)).ErrorKey);
    }

    [Fact]
    public async Task An_offline_sale_pays_without_credit_and_posts_once()
    {
        using var shop = await Shop.OpenAsync();
        var tea = await shop.ProductAsync("TEA", 1.5m);
        var shift = (await shop.Shifts.OpenAsync(0)).Value!;
        var cart = Ring(await CatalogAsync(shop), ("TEA", 1));
        // An offline sale cannot spend a return credit.
        Assert.Equal("err.offline.credit", shop.Sales.PrepareOffline(cart, [new(PaymentMethod.Credit, 1.5m, "RT-000001")], shift.Id, "T1-X0001").ErrorKey);
        Assert.Equal("err.pay.notEnough", shop.Sales.PrepareOffline(cart, [new(PaymentMethod.Cash, 1, null)], shift.Id, "T1-X0001").ErrorKey);
        var sale = shop.Sales.PrepareOffline(cart, [new(PaymentMethod.Cash, 1.5m, null)], shift.Id, "T1-X0001").Value!;

        // The first post saves the sale; the second reports false, and the stock shows it was
        // booked only once.
        Assert.True((await shop.Sales.PostOfflineAsync(sale)).Value);
        Assert.False((await shop.Sales.PostOfflineAsync(sale)).Value);
        await using var db = shop.Db.Create();
        Assert.Equal(-1m, await db.StockBalances.Where(b => b.ProductId == tea).SumAsync(b => b.OnHand));
    }

    // ---------------------------------------------------------------- the till's wiring

    private static HeldSaleService Held(Shop s) => new(s.Db, s.Session, s.Audit, s.Clock);
    /// <summary>
    /// Each helper builds a new service over the shop's shared database, session and clock.
    /// </summary>
    private static ReturnService Returns(Shop s) => new(s.Db, s.Session, s.Audit, s.Ledger, s.Clock);
    private static CustomerService Customers(Shop s) => new(s.Db, s.Session, s.Audit, s.Clock);
    private static ApprovalService Approvals(Shop s) => new(s.Db, s.Audit, s.Clock);
    private static ManagerCardService Cards(Shop s) => new(s.Db, s.Session, s.Audit, s.Clock);
    private static HardwareSettingsService Hardware(Shop s) => new(s.Db, s.Session, s.Audit);
    /// <summary>
    /// Reverses the bytes; the outbox uses it for both directions, since reversing twice restores
    /// the input.
    /// </summary>
    private static byte[] Flip(byte[] b) => [.. b.Reverse()];

    private static async Task<PosCatalog> CatalogAsync(Shop s)
    {
        var catalog = new PosCatalog(s.Db, s.PosSettings);
        // The catalog must be loaded before Lookup, VariantsOf or Resolve are used.
        await catalog.LoadAsync();
        return catalog;
    }

    private static Cart Ring(PosCatalog catalog, params (string Code, decimal Qty)[] items)
    {
        var cart = new Cart();
        // Each code is rung with no serial and must be accepted.
        foreach (var (code, qty) in items) Assert.True(cart.Add(catalog.Lookup(code), qty, null).Ok);
        return cart;
    }

    /// <summary>Completes the cart paid exactly in cash.</summary>
    private static async Task<SaleReceipt> SellAsync(Shop s, Cart cart)
    {
        // Pays exactly the total in cash, so the change is 0.
        var r = await s.Sales.CompleteAsync(cart, [new(PaymentMethod.Cash, cart.Totals.Total, null)]);
        Assert.True(r.Ok, r.ErrorKey);
        return r.Value!;
    }

    private static async Task CashierAsync(Shop s)
    {
        // Every test calls this while the admin is signed in.
        var users = new UserService(s.Db, s.Session, s.Audit, s.Clock);
        var role = (await users.RolesAsync()).Single(r => r.Code == "Cashier").Id;
        Assert.True((await users.CreateAsync(new UserInput("cash1", "Cashier One", role, true, null), CashierPassword, CashierPassword)).Ok);
    }

    private static async Task SignInAsync(Shop s, string user)
        => Assert.True((await s.Auth.SignInAsync(user, user == "admin" ? Shop.AdminPassword : CashierPassword)).Ok);

    private static async Task ProductAsync(Shop s, string sku, string unit, decimal price, int? weighedPlu = null, VariantInput[]? variants = null)
    {
        await using var db = s.Db.Create();
        var unitId = db.Units.Single(u => u.Code == unit).Id;
        // Both names equal the SKU and the cost is half the price. The weighed flag is set exactly
        // when a PLU is given.
        var r = await s.Products.SaveAsync(new ProductInput(null, sku, sku, sku, null, unitId, null, price / 2, price, 0,
            TrackingType.None, weighedPlu is not null, weighedPlu, null, true, true, variants ?? [], []));
        Assert.True(r.Ok, r.ErrorKey);
    }

    /// <summary>Serial stock booked in through a received purchase, as the back office does it.</summary>
    private static async Task ReceiveSerialsAsync(Shop s, int productId, params string[] serials)
    {
        var supplier = await new SupplierService(s.Db, s.Session, s.Audit, s.Clock)
            .SaveAsync(new SupplierInput(null, "Supplier", null, null, null, null, null, 0, null, true));
        var purchases = new PurchaseService(s.Db, s.Session, s.Audit, s.Ledger, s.Clock);
        // One line whose quantity equals the number of serials, at cost 40; receiving the draft
        // puts those serials in stock.
        var draft = await purchases.SaveDraftAsync(new PurchaseInput(null, supplier.Value, null, new DateOnly(2026, 12, 1), null, 0, null,
            [new PurchaseLineInput(productId, null, serials.Length, 40, 0, 0, Serials: serials)]));
        Assert.True(draft.Ok, draft.ErrorKey);
        var received = await purchases.ReceiveAsync(draft.Value);
        Assert.True(received.Ok, received.ErrorKey);
    }

    /// <summary>A database that cannot be reached.</summary>
    private sealed class Unreachable : IAppDbContextFactory
    {
        /// <summary>
        /// Throws on every call, which the outbox test's predicate treats as the server being down.
        /// </summary>
        public IAppDbContext Create() => throw new TimeoutException("server unreachable");
    }
}
