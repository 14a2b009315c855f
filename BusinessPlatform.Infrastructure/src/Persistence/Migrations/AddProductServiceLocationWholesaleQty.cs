using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260611093423_AddProductServiceLocationWholesaleQty")]
    public partial class AddProductServiceLocationWholesaleQty : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Defaults to false, so existing products are treated as not services.
            migrationBuilder.AddColumn<bool>(
                name: "IsService",
                table: "products",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable, so existing products have no location. Values are limited to 256
            // characters.
            migrationBuilder.AddColumn<string>(
                name: "Location",
                table: "products",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true);

            // Existing products get 0. With 4 decimal places, fractional quantities such as 2.5
            // fit.
            migrationBuilder.AddColumn<decimal>(
                name: "MinWholesaleQty",
                table: "products",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "IsService",
                table: "products");

            migrationBuilder.DropColumn(
                name: "Location",
                table: "products");

            migrationBuilder.DropColumn(
                name: "MinWholesaleQty",
                table: "products");
        }
    }
}
