/*
 * The store database on SQL Server: every entity set of IAppDbContext, with only the mapping the
 * code relies on — the AppSettings table name, client-set sale and return ids, the unique indexes
 * that catch blocks and Single() depend on, decimal precision, the lengths of indexed and bounded
 * texts, and the concurrency tokens.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;
using IxneMex.Domain.Catalog;
using IxneMex.Domain.Expenses;
using IxneMex.Domain.Inventory;
using IxneMex.Domain.Platform;
using IxneMex.Domain.Purchasing;
using IxneMex.Domain.Sales;
using IxneMex.Domain.Security;

namespace IxneMex.Infrastructure.Data;

/// <summary>
/// The options passed to the primary constructor set the provider and connection, so none of that
/// lives in this class. Each DbSet property below is an expression-bodied getter over
/// Set&lt;T&gt;() and has no backing field of its own.
/// </summary>
public sealed class MelvatroDbContext(DbContextOptions<MelvatroDbContext> options) : DbContext(options), IAppDbContext
{
    public DbSet<User> Users => Set<User>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<AuditEntry> AuditLog => Set<AuditEntry>();
    public DbSet<AppSetting> Settings => Set<AppSetting>();
    public DbSet<Terminal> Terminals => Set<Terminal>();

    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Unit> Units => Set<Unit>();
    public DbSet<TaxRate> TaxRates => Set<TaxRate>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductVariant> ProductVariants => Set<ProductVariant>();
    public DbSet<ProductBarcode> ProductBarcodes => Set<ProductBarcode>();
    public DbSet<ProductImage> ProductImages => Set<ProductImage>();

    public DbSet<Batch> Batches => Set<Batch>();
    public DbSet<SerialNumber> SerialNumbers => Set<SerialNumber>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<StockBalance> StockBalances => Set<StockBalance>();
    public DbSet<StockCount> StockCounts => Set<StockCount>();
    public DbSet<StockCountLine> StockCountLines => Set<StockCountLine>();

    public DbSet<HeldSale> HeldSales => Set<HeldSale>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();
    public DbSet<SalePayment> SalePayments => Set<SalePayment>();
    public DbSet<Shift> Shifts => Set<Shift>();
    public DbSet<Customer> Customers => Set<Customer>();

    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<PurchaseInvoice> Purchases => Set<PurchaseInvoice>();
    public DbSet<PurchaseLine> PurchaseLines => Set<PurchaseLine>();
    public DbSet<SupplierPayment> SupplierPayments => Set<SupplierPayment>();

    public DbSet<SaleReturn> Returns => Set<SaleReturn>();
    public DbSet<SaleReturnLine> ReturnLines => Set<SaleReturnLine>();
    public DbSet<ManagerCard> ManagerCards => Set<ManagerCard>();

    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<ExpenseAttachment> ExpenseAttachments => Set<ExpenseAttachment>();
    public DbSet<BackupLog> BackupLog => Set<BackupLog>();

    /// <summary>
    /// Callers that hold only IAppDbContext save through this explicit implementation. It forwards
    /// to DbContext.SaveChangesAsync, which writes every tracked change in one call and returns the
    /// number of rows affected.
    /// </summary>
    Task<int> IAppDbContext.SaveChangesAsync(CancellationToken ct) => SaveChangesAsync(ct);

    /// <summary>Money and quantities keep three decimals; costs four (set per property below).</summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder b)
    {
        // These conventions give every decimal and nullable decimal property a default of (18, 3):
        // up to 15 digits before the point and 3 after, so 12.5 is kept as 12.500. A HasPrecision
        // call in OnModelCreating overrides the default for that one property, as for Product.Cost
        // at (18, 4).
        b.Properties<decimal>().HavePrecision(18, 3);
        b.Properties<decimal?>().HavePrecision(18, 3);
    }

    protected override void OnModelCreating(ModelBuilder b)
    {
        // AppSetting's primary key is the string Key, so no identity column is created and a
        // second row with the same Key fails on insert. A Value longer than 2000 characters does
        // not fit its nvarchar(2000) column.
        b.Entity<AppSetting>(e => { e.ToTable("AppSettings"); e.HasKey(x => x.Key); e.Property(x => x.Key).HasMaxLength(100); e.Property(x => x.Value).HasMaxLength(2000); });
        // SQL Server cannot use an nvarchar(max) column as an index key, so each indexed text here
        // gets a length, as Terminal.Code does. The 20 characters match the length given to
        // Shift.TerminalCode further down.
        b.Entity<Terminal>(e => { e.HasIndex(x => x.Code).IsUnique(); e.Property(x => x.Code).HasMaxLength(20); e.Property(x => x.MachineName).HasMaxLength(100); });
        b.Entity<AuditEntry>(e => { e.ToTable("AuditLog"); e.Property(x => x.Details).HasMaxLength(1000); });
        b.Entity<BackupLog>(e => { e.ToTable("BackupLog"); e.Property(x => x.Error).HasMaxLength(500); });

        b.Entity<User>(e => { e.HasIndex(x => x.UserName).IsUnique(); e.Property(x => x.UserName).HasMaxLength(32); e.Property(x => x.FullName).HasMaxLength(100); });
        b.Entity<Role>(e => { e.HasIndex(x => x.Code).IsUnique(); e.Property(x => x.Code).HasMaxLength(40); });
        // The index is unique over the pair, not over each column. Role 2 may list a permission
        // only once, while role 3 may list that same permission too.
        b.Entity<RolePermission>(e => { e.HasIndex(x => new { x.RoleId, x.Permission }).IsUnique(); e.Property(x => x.Permission).HasMaxLength(60); });

        b.Entity<Unit>(e => { e.HasIndex(x => x.Code).IsUnique(); e.Property(x => x.Code).HasMaxLength(10); });
        b.Entity<Product>(e =>
        {
            e.HasIndex(x => x.Sku).IsUnique();
            e.Property(x => x.Sku).HasMaxLength(40);
            // Plu is a nullable int. For a unique index on a nullable column, the SQL Server
            // provider adds the filter [Plu] IS NOT NULL, so any number of products may have no
            // Plu while the values that are set stay distinct.
            e.HasIndex(x => x.Plu).IsUnique();
            e.Property(x => x.Cost).HasPrecision(18, 4);
            // SQL Server rewrites RowVersion on each insert and update. EF puts the loaded value
            // in the WHERE clause of its UPDATE and DELETE, and when no row matches, SaveChanges
            // throws DbUpdateConcurrencyException instead of overwriting the other save.
            e.Property(x => x.RowVersion).IsRowVersion();
            // With Restrict, deleting a unit that a product still uses is refused rather than
            // cascading to the products. WithMany() gives Unit no collection back to its products.
            e.HasOne(x => x.Unit).WithMany().HasForeignKey(x => x.UnitId).OnDelete(DeleteBehavior.Restrict);
        });
        // Variant Sku values are unique only among variants. This index and the one on Product are
        // separate, so a variant may carry the same Sku text as a product.
        b.Entity<ProductVariant>(e => { e.HasIndex(x => x.Sku).IsUnique(); e.Property(x => x.Sku).HasMaxLength(40); });
        b.Entity<ProductBarcode>(e => { e.HasIndex(x => x.Code).IsUnique(); e.Property(x => x.Code).HasMaxLength(40); });
        b.Entity<ProductImage>(e => e.HasIndex(x => x.ProductId).IsUnique());

        b.Entity<Batch>(e => e.Property(x => x.BatchNo).HasMaxLength(60));
        b.Entity<SerialNumber>(e => e.Property(x => x.Serial).HasMaxLength(60));
        b.Entity<StockMovement>(e => { e.Property(x => x.Reason).HasMaxLength(300); e.Property(x => x.UnitCost).HasPrecision(18, 4); });
        // One row per product, variant and batch; NULLs count as equal, as SQL Server's unique index does.
        b.Entity<StockBalance>(e => e.HasIndex(x => new { x.ProductId, x.VariantId, x.BatchId }).IsUnique().HasFilter(null));
        // CountId is a required key, so deletes cascade: removing a count removes its lines.
        b.Entity<StockCount>(e => e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.CountId));

        // With ValueGeneratedNever, the database makes no Id. Each Sale must have its Id set
        // before it is added, and two sales given the same Id clash on the primary key.
        b.Entity<Sale>(e => { e.Property(x => x.Id).ValueGeneratedNever(); e.HasIndex(x => x.Number).IsUnique(); e.Property(x => x.Number).HasMaxLength(40); });
        b.Entity<SaleLine>(e => e.Property(x => x.UnitCost).HasPrecision(18, 4));
        b.Entity<SaleReturn>(e =>
        {
            e.Property(x => x.Id).ValueGeneratedNever();
            e.HasIndex(x => x.Number).IsUnique();
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Reason).HasMaxLength(300);
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.ReturnId);
        });
        // At most one open shift per terminal.
        b.Entity<Shift>(e => { e.HasIndex(x => x.TerminalCode).IsUnique().HasFilter("[Status] = 0"); e.Property(x => x.TerminalCode).HasMaxLength(20); });
        b.Entity<Customer>(e => { e.Property(x => x.Name).HasMaxLength(120); e.Property(x => x.Phone).HasMaxLength(30); });

        b.Entity<Supplier>(e => { e.HasIndex(x => x.Name).IsUnique(); e.Property(x => x.Name).HasMaxLength(150); });
        b.Entity<PurchaseInvoice>(e => e.Property(x => x.RowVersion).IsRowVersion());
        b.Entity<PurchaseLine>(e => e.Property(x => x.LandedUnitCost).HasPrecision(18, 4));

        b.Entity<ExpenseCategory>(e => { e.HasIndex(x => x.NameAr).IsUnique(); e.Property(x => x.NameAr).HasMaxLength(100); });
        b.Entity<Expense>(e => { e.HasIndex(x => x.Number).IsUnique(); e.Property(x => x.Number).HasMaxLength(40); });
    }
}
