using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class Jewellery : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses the Jewellery migration. Each drop permanently deletes the stored data with
            // it, so rolling back loses all gold rates and jewellery figures on existing invoices
            // and products; back them up first if they matter.
            migrationBuilder.DropTable(
                name: "gold_rates");

            // The four old gold trade-in columns on sales_invoices are dropped together, so the
            // trade-in record is removed from every invoice as a whole.
            migrationBuilder.DropColumn(
                name: "OldGoldContra",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "OldGoldJson",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "OldGoldPurchaseId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "OldGoldTotal",
                table: "sales_invoices");

            // These drops run in one migration, so on PostgreSQL a failure part way rolls back the
            // whole step rather than leaving a half-removed schema.
            migrationBuilder.DropColumn(
                name: "ExtraCharge",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "GoldKarat",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "GoldRatePerVori",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "GoldValue",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "GoldWeightRoti",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "MakingAmount",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "MakingType",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "MakingValue",
                table: "sales_invoice_lines");

            // Products and product_serials each carry their own karat, making charge and extra
            // charge columns, so both tables need their own drops.
            migrationBuilder.DropColumn(
                name: "GoldKarat",
                table: "products");

            migrationBuilder.DropColumn(
                name: "IsGold",
                table: "products");

            migrationBuilder.DropColumn(
                name: "MakingType",
                table: "products");

            migrationBuilder.DropColumn(
                name: "MakingValue",
                table: "products");

            migrationBuilder.DropColumn(
                name: "ExtraCharge",
                table: "product_serials");

            migrationBuilder.DropColumn(
                name: "Karat",
                table: "product_serials");

            migrationBuilder.DropColumn(
                name: "MakingType",
                table: "product_serials");

            migrationBuilder.DropColumn(
                name: "MakingValue",
                table: "product_serials");

            migrationBuilder.DropColumn(
                name: "WeightRoti",
                table: "product_serials");
        }
    }
}
