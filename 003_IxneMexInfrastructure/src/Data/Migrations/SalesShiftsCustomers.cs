using Microsoft.EntityFrameworkCore.Migrations;
using IxneMex.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

#nullable disable

namespace IxneMex.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(MelvatroDbContext))]
    [Migration("20261105223128_SalesShiftsCustomers")]
    public partial class SalesShiftsCustomers : Migration
    {
    }
}
