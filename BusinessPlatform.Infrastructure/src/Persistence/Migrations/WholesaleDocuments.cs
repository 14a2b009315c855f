/*
 * Adds a non-nullable boolean IsWholesale flag to the sales_invoices and quotations tables, and
 * Down removes both columns again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261012195535_WholesaleDocuments")]
    public partial class WholesaleDocuments : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-nullable, the false default gives every existing invoice
            // row a value, so they read as not wholesale.
            migrationBuilder.AddColumn<bool>(
                name: "IsWholesale",
                table: "sales_invoices",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Quotations get the same column and default as invoices.
            migrationBuilder.AddColumn<bool>(
                name: "IsWholesale",
                table: "quotations",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards every IsWholesale value stored since Up ran.
            migrationBuilder.DropColumn(
                name: "IsWholesale",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "IsWholesale",
                table: "quotations");
        }
    }
}
