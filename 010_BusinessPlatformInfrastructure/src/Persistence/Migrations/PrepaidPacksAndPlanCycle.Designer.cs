using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class PrepaidPacksAndPlanCycle : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "customer_packs");

            migrationBuilder.DropTable(
                name: "pack_redemptions");

            migrationBuilder.DropIndex(
                name: "IX_sales_invoice_lines_BusinessId_RedeemedPackId",
                table: "sales_invoice_lines");

            migrationBuilder.DropCheckConstraint(
                name: "ck_recurring_bill_day",
                table: "recurring_invoices");

            migrationBuilder.DropCheckConstraint(
                name: "ck_recurring_interval_count",
                table: "recurring_invoices");

            migrationBuilder.DropCheckConstraint(
                name: "ck_product_pack",
                table: "products");

            migrationBuilder.DropColumn(
                name: "PackAmount",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "RedeemedPackId",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "BillOnDay",
                table: "recurring_invoices");

            migrationBuilder.DropColumn(
                name: "CycleAnchor",
                table: "recurring_invoices");

            migrationBuilder.DropColumn(
                name: "IntervalCount",
                table: "recurring_invoices");

            migrationBuilder.DropColumn(
                name: "ProrateFirstBill",
                table: "recurring_invoices");

            migrationBuilder.DropColumn(
                name: "IsPack",
                table: "products");

            migrationBuilder.DropColumn(
                name: "PackCoversProductId",
                table: "products");

            migrationBuilder.DropColumn(
                name: "PackSessions",
                table: "products");

            migrationBuilder.DropColumn(
                name: "PackValidDays",
                table: "products");
        }
    }
}
