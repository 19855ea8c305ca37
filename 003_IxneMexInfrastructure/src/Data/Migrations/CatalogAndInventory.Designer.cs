using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using IxneMex.Infrastructure.Data;

#nullable disable

namespace IxneMex.Infrastructure.Data.Migrations
{
    [DbContext(typeof(MelvatroDbContext))]
    [Migration("20261105212139_CatalogAndInventory")]
    public partial class CatalogAndInventory : Migration
    {
    }
}
