#pragma warning disable CA1510

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using IxneMex.Infrastructure.Data;

#nullable disable

namespace IxneMex.Infrastructure.Data.Migrations
{
    public partial class Purchasing : Migration
    {
    }
}
