using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class Consignment : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables are dropped before the parent tables they may depend on: advances and lot
            // lines before consignment_lots, and settlement advances and charges before
            // consignment_settlements. Reordering could fail on foreign keys.
            migrationBuilder.DropTable(
                name: "consignment_advances");

            migrationBuilder.DropTable(
                name: "consignment_lot_lines");

            migrationBuilder.DropTable(
                name: "consignment_settlement_advances");

            migrationBuilder.DropTable(
                name: "consignment_settlement_charges");

            migrationBuilder.DropTable(
                name: "consignment_lots");

            migrationBuilder.DropTable(
                name: "consignment_settlements");

            // The index is dropped before ConsignmentLotId, the column it covers. Rows lose their
            // consignment amounts and totals for good; rolling back keeps none of that data.
            migrationBuilder.DropIndex(
                name: "IX_sales_invoice_lines_BusinessId_ConsignmentLotId",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "ConsignmentTotal",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "ConsignmentAmount",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "ConsignmentLotId",
                table: "sales_invoice_lines");
        }
    }
}
