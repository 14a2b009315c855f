using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddSalesPersonAndTargets : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping sales_targets first leaves the invoice and return tables untouched until
            // their own steps.
            migrationBuilder.DropTable(
                name: "sales_targets");

            // Both composite indexes include SalesPersonId, so they are dropped before the
            // columns; PostgreSQL would remove them along with the column, and a later DropIndex
            // would then fail.
            migrationBuilder.DropIndex(
                name: "IX_sales_returns_BusinessId_SalesPersonId_Date",
                table: "sales_returns");

            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_SalesPersonId_Date",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "SalesPersonId",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "SalesPersonId",
                table: "sales_invoices");

            // Only quotations loses its SalesPersonId without a matching index drop.
            migrationBuilder.DropColumn(
                name: "SalesPersonId",
                table: "quotations");
        }
    }
}
