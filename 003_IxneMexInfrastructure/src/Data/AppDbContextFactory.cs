/*
 * Creates SQL Server-backed EF Core contexts on demand, reading the shared connection string at
 * each call, so a string set later is picked up and calling before one is set throws
 * InvalidOperationException.
 */
using Microsoft.EntityFrameworkCore;
using IxneMex.Application.Abstractions;

namespace IxneMex.Infrastructure.Data;

public sealed class AppDbContextFactory : IAppDbContextFactory
{
    private readonly ConnectionHolder _connection;

    public AppDbContextFactory(ConnectionHolder connection) => _connection = connection;

    public IAppDbContext Create() => CreateContext();

    public MelvatroDbContext CreateContext()
        => new(Build(_connection.ConnectionString ?? throw new InvalidOperationException(
            "The database connection is not configured yet.")));

    /// <summary>
    /// Static, so options can be built from a string without a holder; commands time out after 30
    /// seconds.
    /// </summary>
    public static DbContextOptions<MelvatroDbContext> Build(string connectionString)
        => new DbContextOptionsBuilder<MelvatroDbContext>()
            .UseSqlServer(connectionString, sql => sql.CommandTimeout(30))
            .Options;
}
