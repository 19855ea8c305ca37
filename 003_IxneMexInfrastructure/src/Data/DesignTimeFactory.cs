using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace IxneMex.Infrastructure.Data;

/// <summary>Only for `dotnet ef` tooling (migrations, scaffolding). Not used at runtime.</summary>
public sealed class DesignTimeFactory : IDesignTimeDbContextFactory<MelvatroDbContext>
{
    public MelvatroDbContext CreateDbContext(string[] args)
        => new(AppDbContextFactory.Build(
            "Server=(localdb)\\MSSQLLocalDB;Database=IxneMex_Design;Trusted_Connection=True;TrustServerCertificate=True"));
}
