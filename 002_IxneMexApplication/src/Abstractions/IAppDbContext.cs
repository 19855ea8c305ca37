/*
 * Gives the application one disposable view of the whole store database: entity sets grouped by
 * area, for users, roles, audit and settings, the catalog, stock and counts, sales and shifts,
 * suppliers and purchases, returns, expenses and the backup log. Each context comes from
 * IAppDbContextFactory for a single task and is disposed afterwards. Changes made through any set
 * are only written when SaveChangesAsync runs, and they are written together in that call.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using IxneMex.Domain.Catalog;
using IxneMex.Domain.Expenses;
using IxneMex.Domain.Inventory;
using IxneMex.Domain.Platform;
using IxneMex.Domain.Purchasing;
using IxneMex.Domain.Sales;
using IxneMex.Domain.Security;

namespace IxneMex.Application.Abstractions;

public interface IAppDbContext : IDisposable, IAsyncDisposable
{
    DbSet<User> Users { get; }
    DbSet<Role> Roles { get; }
    DbSet<RolePermission> RolePermissions { get; }
    DbSet<AuditEntry> AuditLog { get; }
    DbSet<AppSetting> Settings { get; }
    DbSet<Terminal> Terminals { get; }

    DbSet<Category> Categories { get; }
    DbSet<Unit> Units { get; }
    DbSet<TaxRate> TaxRates { get; }
    DbSet<Product> Products { get; }
    DbSet<ProductVariant> ProductVariants { get; }
    DbSet<ProductBarcode> ProductBarcodes { get; }
    DbSet<ProductImage> ProductImages { get; }

    DbSet<Batch> Batches { get; }
    DbSet<SerialNumber> SerialNumbers { get; }
    DbSet<StockMovement> StockMovements { get; }
    DbSet<StockBalance> StockBalances { get; }
    DbSet<StockCount> StockCounts { get; }
    DbSet<StockCountLine> StockCountLines { get; }

    DbSet<HeldSale> HeldSales { get; }
    DbSet<Sale> Sales { get; }
    DbSet<SaleLine> SaleLines { get; }
    DbSet<SalePayment> SalePayments { get; }
    DbSet<Shift> Shifts { get; }
    DbSet<Customer> Customers { get; }

    DbSet<Supplier> Suppliers { get; }
    DbSet<PurchaseInvoice> Purchases { get; }
    DbSet<PurchaseLine> PurchaseLines { get; }
    DbSet<SupplierPayment> SupplierPayments { get; }

    DbSet<SaleReturn> Returns { get; }
    DbSet<SaleReturnLine> ReturnLines { get; }
    DbSet<ManagerCard> ManagerCards { get; }

    DbSet<ExpenseCategory> ExpenseCategories { get; }
    DbSet<Expense> Expenses { get; }
    DbSet<ExpenseAttachment> ExpenseAttachments { get; }
    DbSet<BackupLog> BackupLog { get; }

    /// <summary>
    /// Exposes Entity Framework Core's database facade for work outside the entity sets, such as
    /// opening a transaction that spans several SaveChangesAsync calls.
    /// </summary>
    DatabaseFacade Database { get; }
    Task<int> SaveChangesAsync(CancellationToken ct = default);
}
