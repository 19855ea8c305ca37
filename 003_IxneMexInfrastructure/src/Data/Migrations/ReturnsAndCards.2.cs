using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using IxneMex.Infrastructure.Data;

#nullable disable

namespace IxneMex.Infrastructure.Data.Migrations
{
    [DbContext(typeof(MelvatroDbContext))]
    [Migration("20261106082658_ReturnsAndCards")]
    public partial class ReturnsAndCards : Migration
    {
    }
}
