using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
#nullable disable
namespace BusinessPlatform.Infrastructure.Persistence.Migrations;
[DbContext(typeof(AppDbContext))]
[Migration("20261007162319_VariantMrpWholesaleCost")]
public partial class VariantMrpWholesaleCost : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // All four columns are nullable with no default, so existing variants get NULL in each.
        // Prices keep four decimal places.
        migrationBuilder.AddColumn<decimal>(
            name: "CostPriceOverride",
            table: "product_variants",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "MrpOverride",
            table: "product_variants",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: true);

        // Scale 6, not 4 like the prices, so quantities keep six decimals, e.g. 0.125 is stored as
        // 0.125000. Precision 18 then leaves twelve digits before the point.
        migrationBuilder.AddColumn<decimal>(
            name: "ReorderLevelOverride",
            table: "product_variants",
            type: "numeric(18,6)",
            precision: 18,
            scale: 6,
            nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "WholesalePriceOverride",
            table: "product_variants",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rollback discards every override stored since Up ran.
        migrationBuilder.DropColumn(
            name: "CostPriceOverride",
            table: "product_variants");

        migrationBuilder.DropColumn(
            name: "MrpOverride",
            table: "product_variants");

        migrationBuilder.DropColumn(
            name: "ReorderLevelOverride",
            table: "product_variants");

        migrationBuilder.DropColumn(
            name: "WholesalePriceOverride",
            table: "product_variants");
    }
}
