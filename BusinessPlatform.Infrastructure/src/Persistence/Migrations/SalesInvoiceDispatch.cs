using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261007063113_SalesInvoiceDispatch")]
    public partial class SalesInvoiceDispatch : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing invoices get false, so they are not treated as awaiting delivery.
            migrationBuilder.AddColumn<bool>(
                name: "AwaitingDelivery",
                table: "sales_invoices",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Holds at most 256 characters. Longer JSON is rejected by the database.
            migrationBuilder.AddColumn<string>(
                name: "DispatchJson",
                table: "sales_invoices",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "AwaitingDelivery",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "DispatchJson",
                table: "sales_invoices");
        }
    }
}
