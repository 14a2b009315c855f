using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddBranchesCountersShifts : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverts AddBranchesCountersShifts by dropping its tables first, then its indexes,
            // then the branch, counter and shift columns on existing tables; running it loses
            // every value held in those tables and columns.
            migrationBuilder.DropTable(
                name: "branches");

            migrationBuilder.DropTable(
                name: "counter_shifts");

            migrationBuilder.DropTable(
                name: "counters");

            // Each composite index is dropped before the columns it covers, so removing a column
            // never depends on the database dropping the index implicitly.
            migrationBuilder.DropIndex(
                name: "IX_sales_returns_BusinessId_BranchId_Date",
                table: "sales_returns");

            migrationBuilder.DropIndex(
                name: "IX_sales_returns_BusinessId_ShiftId",
                table: "sales_returns");

            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_BranchId_Date",
                table: "sales_invoices");

            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_ShiftId",
                table: "sales_invoices");

            migrationBuilder.DropIndex(
                name: "IX_purchases_BusinessId_BranchId_Date",
                table: "purchases");

            migrationBuilder.DropIndex(
                name: "IX_purchase_returns_BusinessId_BranchId_Date",
                table: "purchase_returns");

            migrationBuilder.DropIndex(
                name: "IX_payments_BusinessId_BranchId_Date",
                table: "payments");

            migrationBuilder.DropIndex(
                name: "IX_journal_entries_BusinessId_BranchId_Date",
                table: "journal_entries");

            migrationBuilder.DropIndex(
                name: "IX_cashbook_entries_BusinessId_BranchId_Date",
                table: "cashbook_entries");

            // Columns are dropped one at a time; PostgreSQL also drops any constraint or index
            // still on a dropped column, so this step does not depend on foreign keys having been
            // removed first.
            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "warehouses");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "ShiftId",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "sales_invoices");

            // Only sales_invoices carries CounterId; no index on it is dropped here.
            migrationBuilder.DropColumn(
                name: "CounterId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "ShiftId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "purchase_returns");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "journal_entries");

            // Unlike the ledger tables, financial_accounts, warehouses and business_members have
            // no BranchId index dropped in this method.
            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "financial_accounts");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "cashbook_entries");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "business_members");
        }
    }
}
