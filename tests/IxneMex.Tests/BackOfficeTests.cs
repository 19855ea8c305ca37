/*
 * Tests the back-office pages through their services on a fresh shop in each test: the dashboard,
 * invoices, returns, customers, products, categories, units and taxes, stock, adjustments, counts,
 * suppliers, purchases, expenses and the sales report. A last group checks the rules under those
 * pages. Each test seeds its data with the BackOffice helpers, where cost c gives price 2c, so
 * expected totals can be traced by hand from costs and quantities. Sales need an open shift first.
 * Many checks compare a balance with the sum of its movements to show that the two stay in step.
 */
using System.Globalization;
using IxneMex.Application.Catalog;
using IxneMex.Application.Common;
using IxneMex.Application.Expenses;
using IxneMex.Application.Inventory;
using IxneMex.Application.Purchasing;
using IxneMex.Application.Sales;
using IxneMex.Domain.Catalog;
using IxneMex.Domain.Expenses;
using IxneMex.Domain.Inventory;
using IxneMex.Domain.Purchasing;
using IxneMex.Domain.Sales;

namespace IxneMex.Tests;

/// <summary>The back-office pages (jobs 6, 17–29), through the services as their view models call them.</summary>
public class BackOfficeTests
{
    [Fact] // job 6
    public async Task Dashboard_shows_todays_totals_stock_alerts_and_recent_activity()
    {
        using var shop = await Shop.OpenAsync();
        // TEA costs 1, sells for 2 and has a minimum stock of 10.
        var tea = await shop.ItemAsync("TEA", 1, minStock: 10);
        await shop.StockInAsync(tea, 12, 1);
        await shop.Shifts.OpenAsync(10);
        // Selling 3 of the 12 leaves 9 on hand, below the minimum of 10.
        await shop.SellAsync("TEA", 3);

        // The report for today alone: one invoice, net sales 3 × 2 = 6 and gross profit 6 − 3 × 1
        // = 3.
        var day = (await shop.Reports.BuildAsync(shop.Today, shop.Today))!.Summary;
        Assert.Equal((1, 6m, 3m), (day.Invoices, day.NetSales, day.GrossProfit));
        var alerts = await shop.Inventory.AlertsAsync();
        // One product is low, and the stock value is 9 = 9 left at cost 1.
        Assert.Equal((1, 9m), (alerts.LowStock, alerts.StockValue));
        // The sale must be among the 30 most recent audit entries under the action sale.completed.
        Assert.Contains(await shop.Audit.RecentAsync(30), a => a.Action == "sale.completed");
    }

    [Fact] // job 17
    public async Task Invoices_list_finds_a_sale_by_customer_and_by_number_and_gives_its_receipt()
    {
        using var shop = await Shop.OpenAsync();
        await shop.ItemAsync("TEA", 1);
        // A new customer is saved, and its id is passed to the sale so the invoice carries the
        // name.
        var ali = (await shop.Customers.SaveAsync(new CustomerInput(null, "Ali", "5550001", null, null, true))).Value;
        await shop.Shifts.OpenAsync(10);
        var sale = await shop.SellAsync("TEA", 2, ali);

        // The window is the test clock's UTC day, from midnight to the next midnight.
        var (from, to) = (shop.Clock.UtcNow.Date, shop.Clock.UtcNow.Date.AddDays(1));
        // The list is searched once by customer name and once by invoice number, with 500 as the
        // row limit. Each search finds only this sale.
        var row = Assert.Single(await shop.Sales.ListAsync(from, to, "Ali", 500));
        // 2 teas at price 2 make the total 4, and the single cash payment shows as Cash.
        Assert.Equal((sale.Number, "Ali", "Cash", 4m), (row.Number, row.CustomerName, row.Methods, row.Total));
        Assert.Single(await shop.Sales.ListAsync(from, to, sale.Number, 500));
        var receipt = await shop.Sales.ReceiptAsync(row.Id);
        Assert.Equal(("Ali", 4m, 1), (receipt!.CustomerName, receipt.Total, receipt.Lines.Count));
    }

    [Fact] // job 18
    public async Task Returns_history_lists_a_refund_and_gives_its_receipt()
    {
        using var shop = await Shop.OpenAsync();
        await shop.ItemAsync("TEA", 1);
        await shop.Shifts.OpenAsync(10);
        var sale = await shop.SellAsync("TEA", 2);
        // FindSaleAsync by number gives the returnable lines. The sale has one line, and the
        // return names its SaleLineId.
        var line = Assert.Single((await shop.Returns.FindSaleAsync(sale.Number))!.Lines);
        // Refunds 1 of the 2 teas in Good condition, paid back in cash.
        var done = await shop.Returns.CreateAsync(new ReturnRequest(sale.Id, ReturnKind.Refund,
            [new ReturnLineRequest(line.SaleLineId, 1, ReturnCondition.Good, null)], "changed mind", PaymentMethod.Cash, null, null!));
        Assert.True(done.Ok, done.ErrorKey);

        var row = Assert.Single(await shop.Returns.ListAsync(shop.Clock.UtcNow.Date, shop.Clock.UtcNow.Date.AddDays(1), sale.Number));
        // The refund total is 1 × 2 = 2, and the row carries the return's own number.
        Assert.Equal((done.Value!.Number, ReturnKind.Refund, 2m), (row.Number, row.Kind, row.Total));
        var receipt = await shop.Returns.ReceiptAsync(row.Id);
        // The return receipt names the original sale and holds the one returned unit.
        Assert.Equal((sale.Number, 1m), (receipt!.SaleNumber, Assert.Single(receipt.Lines).Qty));
    }

    [Fact] // job 19
    public async Task Customers_are_saved_edited_and_found_with_their_sales()
    {
        using var shop = await Shop.OpenAsync();
        // The name is saved with spaces around it and then edited. The phone and the SH-7 field
        // stay the same.
        var id = (await shop.Customers.SaveAsync(new CustomerInput(null, " Ali ", "555 0001", "SH-7", null, true))).Value;
        Assert.True((await shop.Customers.SaveAsync(new CustomerInput(id, "Ali Hassan", "555 0001", "SH-7", "VIP", true))).Ok);
        await shop.ItemAsync("TEA", 1);
        await shop.Shifts.OpenAsync(10);
        await shop.SellAsync("TEA", 2, id);

        // Searching by 0001 finds the customer through the phone 555 0001, and activeOnly keeps
        // active customers only.
        var row = Assert.Single(await shop.Customers.SearchAsync("0001", activeOnly: true));
        // One sale of 2 teas at 2 gives Sales 1 and Spent 4. The name and notes are the edited
        // ones.
        Assert.Equal(("Ali Hassan", "VIP", 1, 4m), (row.Name, row.Notes, row.Sales, row.Spent));
        // The same customer is also found by SH-7.
        Assert.Equal(id, Assert.Single(await shop.Customers.SearchAsync("SH-7")).Id);
    }

    [Fact] // job 20
    public async Task Product_editor_saves_a_variant_an_extra_barcode_an_internal_barcode_and_a_photo()
    {
        using var shop = await Shop.OpenAsync();
        var units = await shop.Catalog.UnitsAsync();
        var (pcs, ctn) = (units.Single(u => u.Code == "PCS").Id, units.Single(u => u.Code == "CTN").Id);
        // The next internal barcode must pass Barcodes.IsValid and start with 29 before it is used
        // below.
        var code = await shop.Products.NextInternalBarcodeAsync();
        Assert.True(Barcodes.IsValid(code) && code.StartsWith("29"));

        // The product has one variant, SHIRT-M, priced 10, and two barcodes. The fixed one is
        // bound to SHIRT-M in pieces, and the internal one has no variant and is on the carton
        // unit.
        var saved = await shop.Products.SaveAsync(new ProductInput(null, "قميص", "Shirt", "SHIRT", null, pcs, null, 4, 9, 0,
            TrackingType.None, false, null, 12, true, true,
            [new VariantInput(null, "M", "Blue", "", "SHIRT-M", 10, true)],
            [new BarcodeInput("4006381333931", "SHIRT-M", pcs, 1, null), new BarcodeInput(code, null, ctn, 6, 50)]));
        Assert.True(saved.Ok, saved.ErrorKey);
        // The photo is stored as the given bytes and read back byte for byte.
        Assert.True((await shop.Products.SetImageAsync(saved.Value, [1, 2, 3])).Ok);

        var details = (await shop.Products.GetAsync(saved.Value))!;
        Assert.Equal(("SHIRT-M", 10m), (Assert.Single(details.Product.Variants).Sku, details.Product.Variants[0].Price));
        // Barcodes come back in the order given, with SHIRT-M on the first and no variant on the
        // internal one.
        Assert.Equal([("4006381333931", "SHIRT-M"), (code, null)], details.Product.Barcodes.Select(b => (b.Code, b.VariantSku)));
        Assert.True(details.HasImage);
        Assert.Equal([1, 2, 3], await shop.Products.GetImageAsync(saved.Value));
        // Saving the loaded input again with only the price changed must succeed, so a second save
        // accepts the existing variant and barcodes.
        Assert.True((await shop.Products.SaveAsync(details.Product with { Price = 11 })).Ok);   // the editor saves again
        // Searching by the internal barcode finds this product and no other.
        Assert.Equal(saved.Value, Assert.Single(await shop.Products.SearchAsync(new ProductQuery(code))).Id);
        // Once the code is in use, the next internal barcode is a different one.
        Assert.NotEqual(code, await shop.Products.NextInternalBarcodeAsync());
    }

    [Fact] // job 21
    public async Task Categories_list_a_child_under_its_parent()
    {
        using var shop = await Shop.OpenAsync();
        // A top category, Drinks, and a child, Tea, under it.
        var drinks = await shop.Catalog.SaveCategoryAsync(new CategoryInput(null, null, "مشروبات", "Drinks", "#1a2b3c", 1, true));
        var tea = await shop.Catalog.SaveCategoryAsync(new CategoryInput(null, drinks.Value, "شاي", "Tea", "#00FF00", 1, true));
        Assert.True(tea.Ok, tea.ErrorKey);

        var rows = await shop.Catalog.CategoriesAsync();
        // Rows come parent first at depth 0, then the child at depth 1. The colour is kept in
        // upper case, so #1a2b3c becomes #1A2B3C.
        Assert.Equal([("Drinks", 0, "#1A2B3C"), ("Tea", 1, "#00FF00")], rows.Select(r => (r.NameEn, r.Depth, r.Color)));
        // Making Drinks a child of its own child Tea would form a loop, so the save is refused
        // with err.category.cycle.
        Assert.Equal("err.category.cycle", (await shop.Catalog.SaveCategoryAsync(
            new CategoryInput(drinks.Value, tea.Value, "مشروبات", "Drinks", "#1A2B3C", 1, true))).ErrorKey);
        // A category with no English name still saves.
        Assert.True((await shop.Catalog.SaveCategoryAsync(new CategoryInput(null, null, "خضار", null, "#00FF00", 2, true))).Ok);
    }

    [Fact] // job 22
    public async Task Units_and_tax_rates_are_saved_and_listed()
    {
        using var shop = await Shop.OpenAsync();
        // The code is passed as " pk " and listed as PK, trimmed and upper-cased.
        var unit = await shop.Catalog.SaveUnitAsync(new UnitInput(null, " pk ", "رزمة", "Pack", false));
        Assert.Contains(await shop.Catalog.UnitsAsync(), u => u.Id == unit.Value && u.Code == "PK");
        // A 15 percent rate saved as active shows up in the list with those values.
        var tax = await shop.Catalog.SaveTaxAsync(new TaxInput(null, "ضريبة", "VAT", 15, false, true));
        Assert.Contains(await shop.Catalog.TaxRatesAsync(), t => t.Id == tax.Value && t.Percent == 15 && t.IsActive);
    }

    [Fact] // job 23
    public async Task Stock_page_filters_low_stock_counts_the_alerts_and_shows_a_purchased_serial_in_the_ledger()
    {
        using var shop = await Shop.OpenAsync();
        // SALT gets 3 against a minimum of 5 and is low. SUGAR gets 10 against 5 and is not.
        var salt = await shop.ItemAsync("SALT", 1, minStock: 5);
        var sugar = await shop.ItemAsync("SUGAR", 1, minStock: 5);
        var phone = await shop.ItemAsync("PHONE", 100, TrackingType.Serial);
        await shop.StockInAsync(salt, 3, 1);
        await shop.StockInAsync(sugar, 10, 1);
        // The serial phone comes into stock through a received purchase of one unit at 100 with
        // serial IMEI1.
        await shop.ReceiveAsync(await shop.SupplierAsync("Al Noor"), new PurchaseLineInput(phone, null, 1, 100, 0, 0, Serials: ["IMEI1"]));

        // Three balance rows, one for each product stocked above.
        Assert.Equal(3, (await shop.Inventory.BalancesAsync(new StockQuery())).Count);
        // The LowOnly filter keeps only SALT.
        Assert.Equal(salt, Assert.Single(await shop.Inventory.BalancesAsync(new StockQuery(LowOnly: true))).ProductId);
        Assert.Equal(1, (await shop.Inventory.AlertsAsync()).LowStock);
        // Movements for all products (null) over the test clock's UTC day, up to 1000 rows. The
        // phone has only its purchase movement.
        var moves = await shop.Inventory.MovementsAsync(null, shop.Clock.UtcNow.Date, shop.Clock.UtcNow.Date.AddDays(1), null, 1000);
        var bought = Assert.Single(moves, m => m.Sku == "PHONE");
        Assert.Equal(("IMEI1", MovementType.Purchase, 1m), (bought.Serial, bought.Type, bought.Qty));
    }

    [Fact] // job 24
    public async Task Adjustments_in_and_out_with_a_batch_and_with_serials_keep_balances_and_movements_in_step()
    {
        using var shop = await Shop.OpenAsync();
        var milk = await shop.ItemAsync("MILK", 1, TrackingType.Batch);
        var phone = await shop.ItemAsync("PHONE", 100, TrackingType.Serial);
        // As AdjustViewModel sends them: an inbound names a new batch or pastes serials, with a cost;
        // an issue picks the batch or the serials in stock, without a cost.
        var expiry = shop.Today.AddDays(90);
        // 10 milk come in as batch L1 at cost 1, expiring 90 days ahead.
        Assert.True((await shop.Inventory.AdjustAsync(new AdjustRequest(milk, null, MovementType.OpeningIn, 10, "", 1, "L1", null, expiry))).Ok);
        // The single batch in stock gives the id that the damaged issue names.
        var lot = Assert.Single(await shop.Inventory.BatchesInStockAsync(milk, null));
        // The issue picks its batch by id and sends no cost. 3 damaged leave 7 in L1.
        var damaged = await shop.Inventory.AdjustAsync(new AdjustRequest(milk, null, MovementType.Damaged, 3, "broken", null, BatchId: lot.Id));
        Assert.True(damaged.Ok, damaged.ErrorKey);
        // Two phones come in, with serials S1 and S2 matching the quantity.
        Assert.True((await shop.Inventory.AdjustAsync(new AdjustRequest(phone, null, MovementType.OpeningIn, 2, "", 100, Serials: ["S1", "S2"]))).Ok);
        // The write-off of 1 names its serial, leaving only S2.
        var lost = await shop.Inventory.AdjustAsync(new AdjustRequest(phone, null, MovementType.WriteOff, 1, "lost", null, Serials: ["S1"]));
        Assert.True(lost.Ok, lost.ErrorKey);
        // A product with variants takes its opening balance on the variant the window names.
        var scarf = await shop.ItemAsync("SCARF", 2);
        var input = (await shop.Products.GetAsync(scarf))!.Product;
        // The loaded product is saved again with one red variant, SCARF-RED, so it now has a
        // variant id.
        Assert.True((await shop.Products.SaveAsync(input with { Variants = [new VariantInput(null, "", "Red", "", "SCARF-RED", null, true)] })).Ok);
        var red = (await shop.Products.GetAsync(scarf))!.Product.Variants[0].Id;
        // The opening balance of 5 goes on the red variant by its id.
        var opened = await shop.Inventory.AdjustAsync(new AdjustRequest(scarf, red, MovementType.OpeningIn, 5, "", 2));
        Assert.True(opened.Ok, opened.ErrorKey);

        Assert.Equal(7m, Assert.Single(await shop.Inventory.BatchesInStockAsync(milk, null)).OnHand);
        Assert.Equal(["S2"], await shop.Inventory.SerialsInStockAsync(phone, null));
        // Milk has 10 − 3 = 7 both as balance and as movement sum. The phone has 2 − 1 = 1.
        Assert.Equal((7m, 7m), await shop.StockAsync(milk));
        Assert.Equal((1m, 1m), await shop.StockAsync(phone));
        var redRow = Assert.Single(await shop.Inventory.BalancesAsync(new StockQuery("SCARF")));
        // The scarf's balance row is the variant's row, shown by its colour text.
        Assert.Equal(("Red", 5m), (redRow.VariantText, redRow.OnHand));
        // Every milk movement carries the batch number L1.
        Assert.All(await shop.Inventory.MovementsAsync(milk), m => Assert.Equal("L1", m.BatchNo));
        var moves = await shop.Inventory.MovementsAsync(phone);
        // The expected order puts the S1 write-off first, then S2 and S1 coming in.
        Assert.Equal([("S1", -1m), ("S2", 1m), ("S1", 1m)], moves.Select(m => (m.Serial, m.Qty)));
        // All movements carry the test clock's time, which is not moved during this test.
        Assert.All(moves, m => Assert.Equal(shop.Clock.UtcNow, m.AtUtc));
    }

    [Fact] // job 25
    public async Task Stock_count_posts_the_counted_difference_and_another_count_is_cancelled()
    {
        using var shop = await Shop.OpenAsync();
        var rice = await shop.ItemAsync("RICE", 1);
        var tea = await shop.ItemAsync("TEA", 1);
        await shop.StockInAsync(rice, 4, 1);
        await shop.StockInAsync(tea, 10, 1);

        // A count over all products (null) with a note. Its lines hold each product's on-hand at
        // the start as Expected.
        var count = await shop.Counts.StartAsync(null, "month end");
        Assert.True(count.Ok, count.ErrorKey);
        var lines = await shop.Counts.LinesAsync(count.Value);
        // Lines come in SKU order: RICE with 4, then TEA with 10.
        Assert.Equal([("RICE", 4m), ("TEA", 10m)], lines.Select(l => (l.Sku, l.Expected)));
        // Only TEA gets a counted quantity, 8 against 10 expected.
        Assert.True((await shop.Counts.SetCountedAsync(lines[1].Id, 8)).Ok);
        Assert.True((await shop.Counts.PostAsync(count.Value)).Ok);
        // Posting brings TEA to 8 with the movement sum still equal to it. RICE was never counted
        // and stays at 4.
        Assert.Equal((8m, 8m), await shop.StockAsync(tea));
        Assert.Equal((4m, 4m), await shop.StockAsync(rice));

        var other = await shop.Counts.StartAsync(null, null);
        Assert.True((await shop.Counts.CancelAsync(other.Value)).Ok);
        // The newer count comes first: the cancelled one, then the posted one.
        Assert.Equal([CountStatus.Cancelled, CountStatus.Posted], (await shop.Counts.ListAsync()).Select(c => c.Status));
    }

    [Fact] // job 26
    public async Task Supplier_statement_counts_the_received_invoice_and_the_payment()
    {
        using var shop = await Shop.OpenAsync();
        var saved = await shop.Suppliers.SaveAsync(new SupplierInput(null, "Al Noor", "Sami", "5551", "sales@noor.example", null, null, 30, null, true));
        Assert.True(saved.Ok, saved.ErrorKey);
        var tea = await shop.ItemAsync("TEA", 1);
        // Receiving 10 teas at 2 adds 20 to what was bought from the supplier.
        await shop.ReceiveAsync(saved.Value, new PurchaseLineInput(tea, null, 10, 2, 0, 0));
        // A cash payment of 5 with reference R-1, dated today.
        Assert.True((await shop.Suppliers.PayAsync(new SupplierPaymentInput(saved.Value, shop.Today, 5, SupplierPaymentMethod.Cash, "R-1", null))).Ok);

        var row = Assert.Single(await shop.Suppliers.ListAsync("Noor"));
        // Purchased 20, paid 5, balance 20 − 5 = 15.
        Assert.Equal((20m, 5m, 15m), (row.Purchased, row.Paid, row.Balance));
        var statement = (await shop.Suppliers.StatementAsync(saved.Value, shop.Today.AddDays(-30), shop.Today))!;
        // The statement keeps a running balance: the purchase's 20 debit brings it to 20, and the
        // payment's 5 credit brings it to 15, the closing figure.
        Assert.Equal([(StatementKind.Purchase, 20m, 20m), (StatementKind.Payment, -5m, 15m)],
            statement.Rows.Select(r => (r.Kind, r.Debit - r.Credit, r.Balance)));
        Assert.Equal(15m, statement.Closing);
    }

    [Fact] // job 27
    public async Task Purchase_draft_is_received_into_stock_cost_batches_and_serials_and_another_is_cancelled()
    {
        using var shop = await Shop.OpenAsync();
        var supplier = await shop.SupplierAsync("Al Noor");
        var tea = await shop.ItemAsync("TEA", 5);
        var milk = await shop.ItemAsync("MILK", 1, TrackingType.Batch);
        var phone = await shop.ItemAsync("PHONE", 100, TrackingType.Serial);
        // TEA already holds 10 at cost 5 before the purchase.
        await shop.StockInAsync(tea, 10, 5);
        // Three lines: 10 tea at 7, 6 milk in batch L7 expiring in 60 days at 1, and 2 phones at
        // 100 with two serials.
        var input = new PurchaseInput(null, supplier, "INV-9", shop.Today, null, 0, null,
        [
            new PurchaseLineInput(tea, null, 10, 7, 0, 0),
            new PurchaseLineInput(milk, null, 6, 1, 0, 0, "L7", null, shop.Today.AddDays(60)),
            new PurchaseLineInput(phone, null, 2, 100, 0, 0, Serials: ["IMEI1", "IMEI2"]),
        ]);

        var draft = await shop.Purchases.SaveDraftAsync(input);
        Assert.True(draft.Ok, draft.ErrorKey);
        var row = (await shop.Purchases.GetAsync(draft.Value))!.Row;
        // The total is 10 × 7 + 6 × 1 + 2 × 100 = 70 + 6 + 200 = 276 over 3 lines, still a draft.
        Assert.Equal((PurchaseStatus.Draft, 3, 276m), (row.Status, row.Lines, row.Total));
        var received = await shop.Purchases.ReceiveAsync(draft.Value);
        Assert.True(received.Ok, received.ErrorKey);

        // The tea cost becomes 6, which is (10 × 5 + 10 × 7) / 20 for the 10 held at 5 and the 10
        // bought at 7.
        Assert.Equal(6m, (await shop.Products.GetAsync(tea))!.Product.Cost);
        Assert.Equal((20m, 20m), await shop.StockAsync(tea));
        // The milk batch's text starts with its number, L7.
        Assert.StartsWith("L7", Assert.Single(await shop.Inventory.BatchesInStockAsync(milk, null)).Text);
        Assert.Equal(["IMEI1", "IMEI2"], await shop.Inventory.SerialsInStockAsync(phone, null));

        // A second draft for 1 tea is cancelled without being received.
        var other = await shop.Purchases.SaveDraftAsync(input with { Lines = [new PurchaseLineInput(tea, null, 1, 7, 0, 0)] });
        Assert.True((await shop.Purchases.CancelAsync(other.Value)).Ok);
        // The newer purchase comes first: the cancelled draft, then the received one.
        Assert.Equal([PurchaseStatus.Cancelled, PurchaseStatus.Received], (await shop.Purchases.ListAsync()).Select(p => p.Status));
    }

    [Fact] // job 28
    public async Task Expense_with_a_voucher_is_recorded_and_cancelled_with_a_reason_under_a_new_category()
    {
        using var shop = await Shop.OpenAsync();
        // Saved with an empty English name, the category is listed with the Arabic name as its
        // NameEn.
        var category = await shop.Expenses.SaveCategoryAsync(null, "ضيافة", "", true);
        Assert.Contains(await shop.Expenses.CategoriesAsync(activeOnly: true), c => c.Id == category.Value && c.NameEn == "ضيافة");
        // An expense of 12.5 in cash, with a two-byte PDF voucher attached.
        var made = await shop.Expenses.CreateAsync(new ExpenseInput(shop.Today, category.Value, 12.5m, SupplierPaymentMethod.Cash,
            "R-1", "Cafe", null, null, new ExpenseFile("voucher.pdf", [1, 2])));
        Assert.True(made.Ok, made.ErrorKey);
        // The shop's first expense is numbered EX-000001.
        Assert.Equal(("EX-000001", "voucher.pdf"), (made.Value!.Number, made.Value.AttachmentName));
        Assert.Equal([1, 2], (await shop.Expenses.AttachmentAsync(made.Value.Id))!.Data);

        // Cancelling takes a reason, which is kept with the user who cancelled, here admin.
        Assert.True((await shop.Expenses.CancelAsync(made.Value.Id, "duplicate")).Ok);
        var row = Assert.Single(await shop.Expenses.ListAsync(shop.Today, shop.Today));
        Assert.Equal((ExpenseStatus.Cancelled, "duplicate", "admin"), (row.Status, row.CancelReason, row.CancelledBy));
    }

    [Fact] // job 29
    public async Task Sales_report_nets_a_return_an_expense_and_a_stock_loss_and_exports_to_csv()
    {
        using var shop = await Shop.OpenAsync();
        var tea = await shop.ItemAsync("TEA", 1);
        await shop.StockInAsync(tea, 10, 1);
        await shop.Shifts.OpenAsync(10);
        // The sale is 3 teas at 2 = 6. Then 1 tea is refunded for 2, an expense of 1.5 is booked
        // and 2 of the remaining 7 are written off.
        var sale = await shop.SellAsync("TEA", 3);
        var line = Assert.Single((await shop.Returns.FindSaleAsync(sale.Number))!.Lines);
        Assert.True((await shop.Returns.CreateAsync(new ReturnRequest(sale.Id, ReturnKind.Refund,
            [new ReturnLineRequest(line.SaleLineId, 1, ReturnCondition.Good, null)], "changed mind", PaymentMethod.Cash, null, null!))).Ok);
        // The first listed expense category takes the expense.
        var rent = (await shop.Expenses.CategoriesAsync()).First().Id;
        Assert.True((await shop.Expenses.CreateAsync(new ExpenseInput(shop.Today, rent, 1.5m, SupplierPaymentMethod.Cash, null, null, null, null, null))).Ok);
        // Writing off 2 as expired counts as a stock loss at cost 1 each.
        Assert.True((await shop.Inventory.AdjustAsync(new AdjustRequest(tea, null, MovementType.WriteOff, 2, "expired"))).Ok);

        // A seven-day window ending today.
        var report = (await shop.Reports.BuildAsync(shop.Today.AddDays(-6), shop.Today))!;
        var s = report.Summary;
        // Sales are 6, with one return worth 2, so revenue is 6 − 2 = 4. Cost of goods is 2 for
        // the 2 teas that stay sold.
        Assert.Equal((1, 6m, 1, 2m, 4m, 2m), (s.Invoices, s.Sales, s.ReturnsCount, s.Returns, s.Revenue, s.Cogs));
        // Stock losses are 2 and expenses 1.5, so net profit is 4 − 2 − 2 − 1.5 = −1.5.
        Assert.Equal((2m, 1.5m, -1.5m), (s.StockLosses, s.Expenses, s.NetProfit));
        // The product row shows 2 net units, and the only day row shows the same net 4.
        Assert.Equal((2m, 4m), (Assert.Single(report.Products).Qty, report.Days.Single().Net));
        // Csv.Row joins the fields with a comma. The profit is formatted in the invariant culture
        // with up to three decimals, giving -1.5.
        Assert.Equal("TEA,-1.5", Csv.Row([report.Products[0].Sku, s.NetProfit.ToString("0.###", CultureInfo.InvariantCulture)]));
    }

    // ── the rules those pages rest on

    [Fact]
    public async Task Sales_report_counts_a_void_and_a_damaged_return_once()
    {
        using var shop = await Shop.OpenAsync();
        var tea = await shop.ItemAsync("TEA", 1);
        await shop.StockInAsync(tea, 10, 1);
        await shop.Shifts.OpenAsync(10);
        var voided = await shop.SellAsync("TEA", 1);
        // A void takes back the whole first sale, so it passes no lines.
        Assert.True((await shop.Returns.CreateAsync(new ReturnRequest(voided.Id, ReturnKind.Void, [], "mistake", PaymentMethod.Cash, null, null!))).Ok);
        var sale = await shop.SellAsync("TEA", 1);
        var line = Assert.Single((await shop.Returns.FindSaleAsync(sale.Number))!.Lines);
        // The second sale's one unit is refunded with the Damaged condition.
        Assert.True((await shop.Returns.CreateAsync(new ReturnRequest(sale.Id, ReturnKind.Refund,
            [new ReturnLineRequest(line.SaleLineId, 1, ReturnCondition.Damaged, "cracked")], "broken", PaymentMethod.Cash, null, null!))).Ok);

        var s = (await shop.Reports.BuildAsync(shop.Today, shop.Today))!.Summary;
        // The voided sale is not counted as an invoice. The refunded one nets sales and revenue to
        // 0, while the damaged unit's cost of 1 stays in cost of goods.
        Assert.Equal((1, 0m, 0m, 1m), (s.Invoices, s.NetSales, s.Revenue, s.Cogs));   // the damaged tea's cost stays spent
        // The damaged unit is not counted again as a stock loss, so net profit is just the −1 of
        // its cost.
        Assert.Equal((0m, -1m), (s.StockLosses, s.NetProfit));
    }

    [Fact]
    public async Task Adjustments_reuse_a_batch_by_its_number_count_expiry_alerts_and_refuse_what_is_not_there_without_moving_stock()
    {
        using var shop = await Shop.OpenAsync();
        var milk = await shop.ItemAsync("MILK", 1, TrackingType.Batch);
        // 5 milk come in as batch L1, expiring in 10 days.
        Assert.True((await shop.Inventory.AdjustAsync(new AdjustRequest(milk, null, MovementType.OpeningIn, 5, "", 1, "L1", null, shop.Today.AddDays(10)))).Ok);
        // DamagedBack names the batch only by its number L1. The 2 units join that batch, making
        // 7, rather than opening a new one.
        Assert.True((await shop.Inventory.AdjustAsync(new AdjustRequest(milk, null, MovementType.DamagedBack, 2, "found", 1, "L1"))).Ok);
        // 3 more come in as a new batch L0 that expired yesterday.
        Assert.True((await shop.Inventory.AdjustAsync(new AdjustRequest(milk, null, MovementType.OpeningIn, 3, "", 1, "L0", null, shop.Today.AddDays(-1)))).Ok);

        var lots = await shop.Inventory.BatchesInStockAsync(milk, null);
        // The expected order lists L0 with 3 first, then L1 with 5 + 2 = 7.
        Assert.Equal([3m, 7m], lots.Select(l => l.OnHand));
        var alerts = await shop.Inventory.AlertsAsync();
        // L1, due in 10 days, counts as expiring soon, and L0 counts as expired.
        Assert.Equal((1, 1), (alerts.ExpiringSoon, alerts.Expired));
        // the alert tiles' filters: expiring within 30 days, and expired
        Assert.Equal(["L1"], (await shop.Inventory.BalancesAsync(new StockQuery(ExpiringWithinDays: 30))).Select(r => r.BatchNo));
        // ExpiringWithinDays of −1 selects only the expired batch L0.
        Assert.Equal(["L0"], (await shop.Inventory.BalancesAsync(new StockQuery(ExpiringWithinDays: -1))).Select(r => r.BatchNo));
        // Writing off 4 from L0, which holds 3, is refused.
        Assert.Equal("err.stock.notEnough", (await shop.Inventory.AdjustAsync(
            new AdjustRequest(milk, null, MovementType.WriteOff, 4, "spoilt", null, BatchId: lots[0].Id))).ErrorKey);

        var phone = await shop.ItemAsync("PHONE", 1, TrackingType.Serial);
        Assert.True((await shop.Inventory.AdjustAsync(new AdjustRequest(phone, null, MovementType.OpeningIn, 1, "", 1, Serials: ["S1"]))).Ok);
        // S1 is already in stock, so bringing in S2 and S1 together is refused with
        // err.serial.dup.
        Assert.Equal("err.serial.dup", (await shop.Inventory.AdjustAsync(
            new AdjustRequest(phone, null, MovementType.OpeningIn, 2, "", 1, Serials: ["S2", "S1"]))).ErrorKey);
        // The refusal moves nothing: 1 on hand, 1 moved, and S2 never entered stock.
        Assert.Equal((1m, 1m), await shop.StockAsync(phone));
        Assert.Equal(["S1"], await shop.Inventory.SerialsInStockAsync(phone, null));
    }

    [Fact]
    public async Task Stock_count_lists_batches_and_posts_against_the_live_balance()
    {
        using var shop = await Shop.OpenAsync();
        var milk = await shop.ItemAsync("MILK", 1, TrackingType.Batch);
        var tea = await shop.ItemAsync("TEA", 1);
        // A serial product with no stock, which stays off the count sheet below.
        await shop.ItemAsync("PHONE", 1, TrackingType.Serial);
        Assert.True((await shop.Inventory.AdjustAsync(new AdjustRequest(milk, null, MovementType.OpeningIn, 5, "", 1, "L1"))).Ok);
        await shop.StockInAsync(tea, 10, 1);
        var count = await shop.Counts.StartAsync(null, null);
        var lines = await shop.Counts.LinesAsync(count.Value);
        // The sheet holds MILK in batch L1 and TEA without a batch. PHONE, with nothing on hand,
        // is left out.
        Assert.Equal([("MILK", "L1"), ("TEA", null)], lines.Select(l => (l.Sku, l.BatchNo)));

        await shop.Shifts.OpenAsync(10);
        await shop.SellAsync("TEA", 2);   // sold after the sheet was printed: the shelf now holds 8
        // Counted quantities must be whole units here, so 7.5 is refused.
        Assert.Equal("err.stock.wholeUnits", (await shop.Counts.SetCountedAsync(lines[1].Id, 7.5m)).ErrorKey);
        Assert.True((await shop.Counts.SetCountedAsync(lines[1].Id, 7)).Ok);
        Assert.True((await shop.Counts.SetCountedAsync(lines[0].Id, 4)).Ok);
        // Posting works against the live balance of 8, not the 10 on the sheet. Counting 7 posts
        // −1, and milk's 5 → 4 also posts −1.
        Assert.True((await shop.Counts.PostAsync(count.Value)).Ok);

        Assert.Equal((7m, 7m), await shop.StockAsync(tea));
        Assert.Equal(4m, Assert.Single(await shop.Inventory.BatchesInStockAsync(milk, null)).OnHand);
        Assert.Equal([-1m, -1m], (await shop.Counts.LinesAsync(count.Value)).Select(l => l.PostedDifference));
        // A posted count can no longer be cancelled.
        Assert.Equal("err.count.closed", (await shop.Counts.CancelAsync(count.Value)).ErrorKey);
    }

    [Fact]
    public async Task Purchase_drafts_are_checked_edited_and_received_at_the_landed_cost()
    {
        using var shop = await Shop.OpenAsync();
        var supplier = await shop.SupplierAsync("Al Noor");
        var tea = await shop.ItemAsync("TEA", 1);
        var coffee = await shop.ItemAsync("COFFEE", 1);
        var milk = await shop.ItemAsync("MILK", 1, TrackingType.Batch);
        var phone = await shop.ItemAsync("PHONE", 1, TrackingType.Serial);
        // Builds a draft for the one supplier with the given invoice discount and lines.
        PurchaseInput Draft(decimal discount, params PurchaseLineInput[] lines) => new(null, supplier, null, shop.Today, null, discount, null, lines);
        // Two phones with one serial are refused, since the serial list must match the quantity.
        Assert.Equal("err.serial.count", (await shop.Purchases.SaveDraftAsync(Draft(0, new PurchaseLineInput(phone, null, 2, 1, 0, 0, Serials: ["A"])))).ErrorKey);
        // A batch-tracked line with no batch number is refused.
        Assert.Equal("err.stock.batch", (await shop.Purchases.SaveDraftAsync(Draft(0, new PurchaseLineInput(milk, null, 2, 1, 0, 0)))).ErrorKey);
        Assert.Equal("err.stock.wholeUnits", (await shop.Purchases.SaveDraftAsync(Draft(0, new PurchaseLineInput(tea, null, 1.5m, 1, 0, 0)))).ErrorKey);
        // A discount of 21 on lines worth 20 × 1 = 20 is larger than the lines and is refused.
        Assert.Equal("err.purchase.discount", (await shop.Purchases.SaveDraftAsync(Draft(21, new PurchaseLineInput(tea, null, 20, 1, 0, 0)))).ErrorKey);

        var draft = await shop.Purchases.SaveDraftAsync(Draft(0, new PurchaseLineInput(tea, null, 10, 1, 0, 0)));
        // Saving with the draft's id edits the draft in place: two lines of 10 at 1 and a discount
        // of 2.
        var edited = await shop.Purchases.SaveDraftAsync(Draft(2, new PurchaseLineInput(tea, null, 10, 1, 0, 0), new PurchaseLineInput(coffee, null, 10, 1, 0, 0)) with { Id = draft.Value });
        Assert.True(edited.Ok, edited.ErrorKey);
        Assert.True((await shop.Purchases.ReceiveAsync(draft.Value)).Ok);
        var row = (await shop.Purchases.GetAsync(draft.Value))!.Row;
        // The total is 10 + 10 − 2 = 18 over 2 lines, now received.
        Assert.Equal((PurchaseStatus.Received, 18m, 2), (row.Status, row.Total, row.Lines));
        // The discount of 2 is 10% of 20, so each coffee lands at 1 × 0.9 = 0.9.
        Assert.Equal(0.9m, (await shop.Products.GetAsync(coffee))!.Product.Cost);   // the invoice discount is spread over the lines
        // A purchase already received cannot be received again.
        Assert.Equal("err.purchase.notDraft", (await shop.Purchases.ReceiveAsync(draft.Value)).ErrorKey);
    }
}
