using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261020202632_StorefrontOrderSecondaryLine")]
    public partial class StorefrontOrderSecondaryLine : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so every existing product gets NULL here rather than a
            // zero price. numeric(18,4) keeps four decimal places, e.g. 12.5 is stored as 12.5000.
            migrationBuilder.AddColumn<decimal>(
                name: "SecondarySalePrice",
                table: "products",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            // Same shape on variants. Existing variants start with NULL.
            migrationBuilder.AddColumn<decimal>(
                name: "SecondaryPriceOverride",
                table: "product_variants",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every secondary price stored since Up ran.
            migrationBuilder.DropColumn(
                name: "SecondarySalePrice",
                table: "products");

            migrationBuilder.DropColumn(
                name: "SecondaryPriceOverride",
                table: "product_variants");
        }
    }
}
