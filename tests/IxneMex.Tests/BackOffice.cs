/*
 * Adds members to the test Shop that build each back-office service from the shop's database
 * factory, session, audit, ledger and clock. Helpers built on those services seed products, stock,
 * sales, suppliers and received purchases. Each service property builds a new instance on every
 * access, so services share state only through the shop's database and clock. The helpers assert
 * that each step's Result is Ok and return the new id, so a failing setup stops the test at the
 * step that broke.
 */
using IxneMex.Application.Catalog;
using IxneMex.Application.Expenses;
using IxneMex.Application.Inventory;
using IxneMex.Application.Platform;
using IxneMex.Application.Purchasing;
using IxneMex.Application.Reports;
using IxneMex.Application.Sales;
using IxneMex.Application.Security;
using IxneMex.Domain.Catalog;
using IxneMex.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace IxneMex.Tests;

/// <summary>The back-office and administration services on a shop, wired as App.BuildServices wires them.</summary>
public static class BackOffice
{
    /// <summary>
    /// A C# extension block: the members inside read as properties and methods of any Shop value.
    /// </summary>
    extension(Shop shop)
    {
        // Each => new builds a fresh service per access. Reading shop.Catalog twice gives two
        // instances over the same database.
        public CatalogService Catalog => new(shop.Db, shop.Session, shop.Audit);
        public CustomerService Customers => new(shop.Db, shop.Session, shop.Audit, shop.Clock);
        public ReturnService Returns => new(shop.Db, shop.Session, shop.Audit, shop.Ledger, shop.Clock);
        public StockCountService Counts => new(shop.Db, shop.Session, shop.Audit, shop.Ledger, shop.Clock);
        public SupplierService Suppliers => new(shop.Db, shop.Session, shop.Audit, shop.Clock);
        public PurchaseService Purchases => new(shop.Db, shop.Session, shop.Audit, shop.Ledger, shop.Clock);
        public ExpenseService Expenses => new(shop.Db, shop.Session, shop.Audit, shop.Clock);
        public ReportService Reports => new(shop.Db, shop.Session);
        public UserService Users => new(shop.Db, shop.Session, shop.Audit, shop.Clock);
        public ManagerCardService Cards => new(shop.Db, shop.Session, shop.Audit, shop.Clock);
        public RoleService Roles => new(shop.Db, shop.Session, shop.Audit);
        public SettingsService Settings => new(shop.Db, shop.Session, shop.Audit);
        public AuthRulesService AuthRules => new(shop.Db, shop.Session, shop.Audit);
        public HardwareSettingsService Hardware => new(shop.Db, shop.Session, shop.Audit);

        /// <summary>The shop's local day by the test clock, as the pages take "today".</summary>
        public DateOnly Today => DateOnly.FromDateTime(shop.Clock.UtcNow.ToLocalTime());

        /// <summary>A stock-tracked product in pieces at the given cost, priced at twice it.</summary>
        public async Task<int> ItemAsync(string sku, decimal cost, TrackingType tracking = TrackingType.None, decimal minStock = 0)
        {
            // A product needs a unit id, so the PCS unit is looked up by code. Single throws if
            // that code is missing or listed twice.
            var pcs = (await shop.Catalog.UnitsAsync()).Single(u => u.Code == "PCS").Id;
            // The names are built from the SKU, and the price is cost * 2. Cost 1 gives price 2,
            // so a sale of 3 comes to 6.
            var r = await shop.Products.SaveAsync(new ProductInput(null, "صنف " + sku, "Item " + sku, sku, null, pcs, null,
                cost, cost * 2, minStock, tracking, false, null, null, true, true, [], []));
            Assert.True(r.Ok, r.ErrorKey);
            return r.Value;
        }

        /// <summary>Stock in through the adjustment window.</summary>
        public async Task StockInAsync(int productId, decimal qty, decimal cost)
        {
            // An OpeningIn adjustment with the given cost, no variant and an empty reason.
            var r = await shop.Inventory.AdjustAsync(new AdjustRequest(productId, null, Domain.Inventory.MovementType.OpeningIn, qty, "", cost));
            Assert.True(r.Ok, r.ErrorKey);
        }

        /// <summary>A cash sale at the till (the shift must be open).</summary>
        public async Task<SaleReceipt> SellAsync(string code, decimal qty, int? customerId = null)
        {
            // A new PosCatalog is loaded for every sale, so products saved since the last sale can
            // be looked up by code.
            var catalog = new PosCatalog(shop.Db, shop.PosSettings);
            await catalog.LoadAsync();
            var cart = new Cart { CustomerId = customerId };
            // The product is found by code and added at qty. The single cash payment equals the
            // cart total.
            Assert.True(cart.Add(catalog.Lookup(code), qty, null).Ok);
            var r = await shop.Sales.CompleteAsync(cart, [new PaymentInput(PaymentMethod.Cash, cart.Totals.Total, null)]);
            Assert.True(r.Ok, r.ErrorKey);
            // The ! is used because Ok was asserted just above.
            return r.Value!;
        }

        public async Task<int> SupplierAsync(string name)
        {
            // A supplier that has only a name, the value 30 and the active flag.
            var r = await shop.Suppliers.SaveAsync(new SupplierInput(null, name, null, null, null, null, null, 30, null, true));
            Assert.True(r.Ok, r.ErrorKey);
            return r.Value;
        }

        /// <summary>A purchase saved as draft and received, as the purchase editor's Receive does.</summary>
        public async Task<int> ReceiveAsync(int supplierId, params PurchaseLineInput[] lines)
        {
            // The draft is dated the shop's local today, with no invoice number and a zero invoice
            // discount.
            var draft = await shop.Purchases.SaveDraftAsync(new PurchaseInput(null, supplierId, null, shop.Today, null, 0, null, lines));
            Assert.True(draft.Ok, draft.ErrorKey);
            var r = await shop.Purchases.ReceiveAsync(draft.Value);
            Assert.True(r.Ok, r.ErrorKey);
            // The draft's id is returned, and that id is the one the receive call used.
            return draft.Value;
        }

        /// <summary>A product's balance and the sum of its movements.</summary>
        public async Task<(decimal OnHand, decimal Moved)> StockAsync(int productId)
        {
            // A fresh context from the factory. The tests expect the two sums to match, as in
            // pairs such as (7, 7).
            await using var db = shop.Db.Create();
            return (await db.StockBalances.Where(b => b.ProductId == productId).SumAsync(b => b.OnHand),
                await db.StockMovements.Where(m => m.ProductId == productId).SumAsync(m => m.Qty));
        }
    }
}
