/*
 * Adds two non-nullable reward columns to the sales_invoices table when applied, and drops the
 * same two columns when rolled back, so Down reverses Up.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260630103957_AddInvoiceLoyaltyFields")]
    public partial class AddInvoiceLoyaltyFields : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0 fills existing invoice rows, which the non-nullable column would
            // otherwise reject.
            migrationBuilder.AddColumn<int>(
                name: "RewardPointsEarned",
                table: "sales_invoices",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Precision 18 with scale 4 allows 14 digits before the decimal point and 4 after,
            // e.g. 12.3456.
            migrationBuilder.AddColumn<decimal>(
                name: "RewardRedeemed",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards stored reward values; running Up again refills both columns with
            // 0.
            migrationBuilder.DropColumn(
                name: "RewardPointsEarned",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "RewardRedeemed",
                table: "sales_invoices");
        }
    }
}
