/*
 * Checks, without opening a database, that the EF Core migrations match the model. It also checks
 * that the generated SQL Server script creates every table after the tables its foreign keys point
 * to.
 */
using IxneMex.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace IxneMex.Tests;

public class MigrationTests
{
    [Fact]
    public void The_migrations_create_the_whole_schema_on_SQL_Server()
    {
        using var db = new MelvatroDbContext(AppDbContextFactory.Build("Server=.;Database=x;Trusted_Connection=True;TrustServerCertificate=True"));
        // Migration ids begin with a 14-digit timestamp and an underscore, so [15..] leaves only
        // the names, which must come in this order.
        Assert.Equal(["Foundation", "CatalogAndInventory", "SalesShiftsCustomers", "ReturnsAndCards", "Purchasing"],
            db.Database.GetMigrations().Select(id => id[15..]));
        Assert.False(db.Database.HasPendingModelChanges());

        var script = db.GetService<IMigrator>().GenerateScript();
        // Position of a table's CREATE TABLE in the script, or −1 when it is absent.
        int Created(string? table) => script.IndexOf($"CREATE TABLE [{table}]", StringComparison.Ordinal);
        foreach (var t in db.Model.GetEntityTypes())
            Assert.True(Created(t.GetTableName()) >= 0, t.GetTableName());
        foreach (var fk in db.Model.GetEntityTypes().SelectMany(t => t.GetForeignKeys()))
            Assert.True(Created(fk.PrincipalEntityType.GetTableName()) <= Created(fk.DeclaringEntityType.GetTableName()), fk.ToString());
    }
}
