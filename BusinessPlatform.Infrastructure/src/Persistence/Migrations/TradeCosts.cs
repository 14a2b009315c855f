using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261101061701_TradeCosts")]
    public partial class TradeCosts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The label is optional, so existing invoices keep NULL.
            migrationBuilder.AddColumn<string>(
                name: "ChargesLabel",
                table: "sales_invoices",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "SaleCostAccountId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            // The only required column here. The 0 default fills existing invoices, because adding
            // a NOT NULL column without a default fails on a non-empty table.
            migrationBuilder.AddColumn<decimal>(
                name: "SaleCostTotal",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // JSON longer than 2000 characters is rejected by the database, not truncated.
            migrationBuilder.AddColumn<string>(
                name: "SaleCostsJson",
                table: "sales_invoices",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true);

            // Per-product rates as JSON, capped at 1500 characters. Longer text fails on save.
            migrationBuilder.AddColumn<string>(
                name: "TradeCostRatesJson",
                table: "products",
                type: "character varying(1500)",
                maxLength: 1500,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback loses invoice charges, cost totals and product cost rates.
            migrationBuilder.DropColumn(
                name: "ChargesLabel",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "SaleCostAccountId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "SaleCostTotal",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "SaleCostsJson",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "TradeCostRatesJson",
                table: "products");
        }
    }
}
