/*
 * Adds two non-unique filtered indexes, one on sales returns by business and sales invoice and one
 * on purchase returns by business and purchase, and Down drops both by name.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20260818100959_AddReturnCapIndexesAndDocumentConcurrency")]
public partial class AddReturnCapIndexesAndDocumentConcurrency : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The filter leaves rows without a linked invoice out of the index, and BusinessId comes
        // first, so queries filtering by business alone can also use it.
        migrationBuilder.CreateIndex(
            name: "IX_sales_returns_BusinessId_SalesInvoiceId",
            table: "sales_returns",
            columns: new[] { "BusinessId", "SalesInvoiceId" },
            filter: "\"SalesInvoiceId\" IS NOT NULL");

        // Same shape as the sales index: only rows with a PurchaseId are indexed.
        migrationBuilder.CreateIndex(
            name: "IX_purchase_returns_BusinessId_PurchaseId",
            table: "purchase_returns",
            columns: new[] { "BusinessId", "PurchaseId" },
            filter: "\"PurchaseId\" IS NOT NULL");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Index and table names must match those created in Up, or the rollback cannot find them.
        migrationBuilder.DropIndex(
            name: "IX_sales_returns_BusinessId_SalesInvoiceId",
            table: "sales_returns");

        migrationBuilder.DropIndex(
            name: "IX_purchase_returns_BusinessId_PurchaseId",
            table: "purchase_returns");
    }
}
