using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Platform;

namespace IxneMex.Infrastructure.Data;

/// <summary>Database setup: test the (master) connection, then point the factory at the POS
/// database, create or migrate it and seed roles.</summary>
public sealed class DatabaseInitializer
{
    private readonly ConnectionHolder _holder;
    private readonly AppDbContextFactory _factory;

    public DatabaseInitializer(ConnectionHolder holder, AppDbContextFactory factory)
    {
        _holder = holder;
        _factory = factory;
    }

    /// <summary>Opens the *server* at its <c>master</c> database — always present, so a missing
    /// POS database can never make the *test* fail. POS-DB existence is InitializeAsync's job.</summary>
    public static async Task<ConnectionTestResult> TestServerAsync(ConnectionSettings s, CancellationToken ct = default)
    {
        try
        {
            var b = new SqlConnectionStringBuilder(s.ToConnectionString()) { InitialCatalog = "master" };
            await using var conn = new SqlConnection(b.ConnectionString);
            await conn.OpenAsync(ct);
            return new ConnectionTestResult(true, null);
        }
        catch (Exception ex) when (ex is SqlException or InvalidOperationException or ArgumentException)
        {
            return new ConnectionTestResult(false, ex.Message);
        }
    }

    public async Task InitializeAsync(string connectionString, CancellationToken ct = default)
    {
        // connectionString points at the POS database; MigrateAsync creates it if missing
        _holder.ConnectionString = connectionString;
        await using var db = _factory.CreateContext();
        await db.Database.MigrateAsync(ct);
        await RoleSeeder.EnsureAsync(db);
    }
}
