/*
 * Adds composite (BusinessId, Date) indexes to the sales returns, purchase returns and cashbook
 * entries tables, and drops them again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261005100909_ReturnAndCashbookDateIndexes")]
public partial class ReturnAndCashbookDateIndexes : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // BusinessId leads each index, so lookups by business alone, or by business plus a date
        // range, can use it.
        migrationBuilder.CreateIndex("IX_sales_returns_BusinessId_Date", "sales_returns", new[] { "BusinessId", "Date" });
        migrationBuilder.CreateIndex("IX_purchase_returns_BusinessId_Date", "purchase_returns", new[] { "BusinessId", "Date" });
        migrationBuilder.CreateIndex("IX_cashbook_entries_BusinessId_Date", "cashbook_entries", new[] { "BusinessId", "Date" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Down drops indexes by name, so these names must stay identical to those created in Up.
        migrationBuilder.DropIndex("IX_sales_returns_BusinessId_Date", "sales_returns");
        migrationBuilder.DropIndex("IX_purchase_returns_BusinessId_Date", "purchase_returns");
        migrationBuilder.DropIndex("IX_cashbook_entries_BusinessId_Date", "cashbook_entries");
    }
}
