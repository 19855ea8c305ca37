/*
 * Undoes the change by dropping three tables one after another, which also deletes every row they
 * hold.
 */
using Microsoft.EntityFrameworkCore.Migrations;

namespace IxneMex.Infrastructure.Data.Migrations
{
    /// <inheritdoc />
    public partial class ReturnsAndCards : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ManagerCards");

            migrationBuilder.DropTable(
                name: "ReturnLines");

            // Returns is dropped last, after ReturnLines.
            migrationBuilder.DropTable(
                name: "Returns");
        }
    }
}
