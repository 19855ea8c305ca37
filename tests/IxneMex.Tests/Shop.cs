/*
 * Test fixtures: a settable clock and a Shop that owns one temporary SQLite file, one
 * SessionContext and one TestClock. Each service property builds a new service over those shared
 * objects, so a sign-in or terminal set through one service is seen by all the others. OpenAsync
 * runs the start-up steps in the order each depends on: roles, store setup, terminal registration,
 * then sign-in.
 */
using IxneMex.Application.Catalog;
using IxneMex.Application.Common;
using IxneMex.Application.Inventory;
using IxneMex.Application.Platform;
using IxneMex.Application.Sales;
using IxneMex.Application.Security;
using IxneMex.Domain.Catalog;
using IxneMex.Stubs.SqlServerStandIn;

namespace IxneMex.Tests;

public sealed class TestClock : IClock
{
    /// <summary>
    /// Settable, so tests can move time forward, for example past a card lock or between two sales.
    /// </summary>
    public DateTime UtcNow { get; set; } = new(2026, 12, 15, 9, 0, 0, DateTimeKind.Utc);
}

/// <summary>One store on a fresh stand-in database, with its services wired as App.BuildServices wires them.</summary>
public sealed class Shop : IDisposable
{
    public const string AdminPassword = "Secret123";

    /// <summary>
    /// A new file name for each Shop keeps every test on its own database.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"ixnemex-{Guid.NewGuid():N}.db");
    public SqliteContextFactory Db { get; }
    public SessionContext Session { get; } = new();
    public TestClock Clock { get; } = new();

    public Shop() => Db = new SqliteContextFactory(_file);

    /// <summary>
    /// Each access builds a fresh service; no state lives in the service objects themselves, only
    /// in Db, Session and Clock.
    /// </summary>
    public AuditService Audit => new(Db, Session, Clock);
    public StockLedger Ledger => new(Session, Clock);
    public SetupService Setup => new(Db, Audit, Clock);
    public AuthService Auth => new(Db, Session, Audit, Clock);
    public TerminalService Terminals => new(Db, Session, Clock);
    public ProductService Products => new(Db, Session, Audit, Clock);
    public ShiftService Shifts => new(Db, Session, Audit, Clock);
    public SaleService Sales => new(Db, Session, Audit, Ledger, Clock);
    public PosSettingsService PosSettings => new(Db, Session, Audit);
    public InventoryService Inventory => new(Db, Session, Audit, Ledger, Clock);

    /// <summary>The start path up to a signed-in administrator at till T1, as AppFlow runs it.</summary>
    public static async Task<Shop> OpenAsync()
    {
        var shop = new Shop();
        // Roles must exist before setup can create the first administrator.
        await using (var db = shop.Db.Create()) await RoleSeeder.EnsureAsync(db);
        await shop.Setup.CompleteAsync(new SetupRequest(
            new StoreSettings("متجر", "Shop", "", "", "KWD", "ar", true), "Admin", "admin", AdminPassword, AdminPassword));
        // Registers the machine name as a till and puts its code into the session, which sales and
        // shifts use.
        await shop.Terminals.EnsureThisTerminalAsync("TILL-1");
        await shop.Auth.SignInAsync("admin", AdminPassword);
        return shop;
    }

    /// <summary>A plain stock-tracked product in pieces, saved through ProductService.</summary>
    public async Task<int> ProductAsync(string sku, decimal price, TrackingType tracking = TrackingType.None)
    {
        await using var db = Db.Create();
        // The PCS unit must already exist in the database; Single throws if it is missing or
        // duplicated.
        var unit = db.Units.Single(u => u.Code == "PCS").Id;
        // The cost is set to half the price, for example 0.75 for a price of 1.5; there are no
        // variants or extra codes.
        var r = await Products.SaveAsync(new ProductInput(null, "صنف " + sku, "Item " + sku, sku, null, unit, null,
            price / 2, price, 0, tracking, false, null, null, true, true, [], []));
        Assert.True(r.Ok, r.ErrorKey);
        return r.Value;
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, so the pools are cleared before the
        // file is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        File.Delete(_file);
    }
}
