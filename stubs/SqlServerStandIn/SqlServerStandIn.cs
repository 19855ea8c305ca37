/*
 * STAND-IN FOR SQL SERVER, for the tests only. SQL Server can't run on these machines, so this
 * factory builds the program's own MelvatroDbContext on a SQLite file: the schema comes from the
 * model (EnsureCreated), and SQLite computes every answer. A command interceptor rewrites only the
 * T-SQL forms that the project's raw SQL uses — table hints WITH (UPDLOCK, …), ISNULL(, and
 * UPDATE … OUTPUT deleted.x AS [Value] WHERE … (the value from before the update is returned, and
 * the row is updated) — and rowversion columns get a fresh value on every insert and update.
 */
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using IxneMex.Application.Abstractions;
using IxneMex.Infrastructure.Data;

namespace IxneMex.Stubs.SqlServerStandIn;

public sealed class SqliteContextFactory : IAppDbContextFactory
{
    private readonly DbContextOptions<MelvatroDbContext> _options;

    /// <summary>A new, empty database in the given file.</summary>
    public SqliteContextFactory(string path)
    {
        _options = new DbContextOptionsBuilder<MelvatroDbContext>()
            .UseSqlite($"Data Source={path};Pooling=False")
            .AddInterceptors(new TSqlRewriter(), new RowVersionStamp())
            .ReplaceService<IModelCustomizer, RowVersionByClient>()
            .Options;
        using var db = CreateContext();
        db.Database.EnsureDeleted();
        db.Database.EnsureCreated();
    }

    public IAppDbContext Create() => CreateContext();

    public MelvatroDbContext CreateContext() => new(_options);
}

/// <summary>SQLite has no rowversion: the token is written by the client instead (see RowVersionStamp).</summary>
internal sealed class RowVersionByClient(ModelCustomizerDependencies dependencies) : RelationalModelCustomizer(dependencies)
{
    public override void Customize(ModelBuilder modelBuilder, DbContext context)
    {
        base.Customize(modelBuilder, context);
        foreach (var p in modelBuilder.Model.GetEntityTypes().SelectMany(t => t.GetProperties()))
            if (p.IsConcurrencyToken && p.ClrType == typeof(byte[]))
                p.ValueGenerated = ValueGenerated.Never;
    }
}

/// <summary>Gives each rowversion column a fresh value on insert and update, as SQL Server does.</summary>
internal sealed class RowVersionStamp : SaveChangesInterceptor
{
    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(DbContextEventData e, InterceptionResult<int> result, CancellationToken ct = default)
    {
        Stamp(e.Context);
        return base.SavingChangesAsync(e, result, ct);
    }

    public override InterceptionResult<int> SavingChanges(DbContextEventData e, InterceptionResult<int> result)
    {
        Stamp(e.Context);
        return base.SavingChanges(e, result);
    }

    private static void Stamp(DbContext? context)
    {
        if (context is null) return;
        context.ChangeTracker.DetectChanges();
        foreach (var entry in context.ChangeTracker.Entries().Where(x => x.State is EntityState.Added or EntityState.Modified))
            foreach (var p in entry.Properties.Where(p => p.Metadata.IsConcurrencyToken && p.Metadata.ClrType == typeof(byte[])))
                p.CurrentValue = RandomNumberGenerator.GetBytes(8);
    }
}

/// <summary>Rewrites the T-SQL forms of the project's raw SQL into SQLite's.</summary>
internal sealed partial class TSqlRewriter : DbCommandInterceptor
{
    [GeneratedRegex(@"WITH\s*\(\s*(UPDLOCK|HOLDLOCK|ROWLOCK)(\s*,\s*(UPDLOCK|HOLDLOCK|ROWLOCK))*\s*\)", RegexOptions.IgnoreCase)]
    private static partial Regex TableHints();

    [GeneratedRegex(@"^\s*UPDATE\s+(?<table>\S+)\s+SET\s+(?<set>.+?)\s+OUTPUT\s+deleted\.(?<col>\S+)\s+AS\s+(?<alias>\S+)\s+WHERE\s+(?<where>.+?)\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex UpdateOutputDeleted();

    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData e, InterceptionResult<DbDataReader> result)
    {
        Rewrite(command);
        return result;
    }

    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData e, InterceptionResult<DbDataReader> result, CancellationToken ct = default)
    {
        Rewrite(command);
        return ValueTask.FromResult(result);
    }

    private static void Rewrite(DbCommand command)
    {
        var sql = TableHints().Replace(command.CommandText, "").Replace("ISNULL(", "IFNULL(", StringComparison.OrdinalIgnoreCase);
        var m = UpdateOutputDeleted().Match(sql);
        if (m.Success)
        {
            // Read the values from before the update (same connection, transaction and
            // parameters), then run the update and hand those values back as the command's rows.
            var where = m.Groups["where"].Value;
            using var read = (SqliteCommand)command.Connection!.CreateCommand();
            read.Transaction = (SqliteTransaction?)command.Transaction;
            read.CommandText = $"SELECT {m.Groups["col"].Value} FROM {m.Groups["table"].Value} WHERE {where}";
            foreach (SqliteParameter p in command.Parameters) read.Parameters.AddWithValue(p.ParameterName, p.Value);
            var before = new List<object>();
            using (var r = read.ExecuteReader())
                while (r.Read()) before.Add(r.GetValue(0));

            var rows = new List<string>();
            for (var i = 0; i < before.Count; i++)
            {
                ((SqliteCommand)command).Parameters.AddWithValue($"@__before{i}", before[i]);
                rows.Add($"SELECT @__before{i} AS {m.Groups["alias"].Value}");
            }
            sql = $"UPDATE {m.Groups["table"].Value} SET {m.Groups["set"].Value} WHERE {where}; "
                  + (rows.Count > 0 ? string.Join(" UNION ALL ", rows) : $"SELECT NULL AS {m.Groups["alias"].Value} WHERE 0");
        }
        command.CommandText = sql;
    }
}
