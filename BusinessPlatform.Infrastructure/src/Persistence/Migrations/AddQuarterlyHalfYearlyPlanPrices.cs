/*
 * Adds two required decimal price columns to the plans table and then fills them with fixed values
 * for three plan codes. Down removes both columns again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20260923184505_AddQuarterlyHalfYearlyPlanPrices")]
public partial class AddQuarterlyHalfYearlyPlanPrices : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Non-nullable with a default of 0, so existing rows get a value; rows whose Code matches
        // none of the three updates keep 0.
        migrationBuilder.AddColumn<decimal>(
            name: "PriceHalfYearly",
            table: "plans",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);

        migrationBuilder.AddColumn<decimal>(
            name: "PriceQuarterly",
            table: "plans",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);

        // This runs after both AddColumn calls because it writes to those columns. Each UPDATE
        // matches by Code, so a missing code changes no rows.
        migrationBuilder.Sql(
            "UPDATE plans SET \"PriceQuarterly\" = 1399, \"PriceHalfYearly\" = 2490 WHERE \"Code\" = 'starter';\r\n" +
            "UPDATE plans SET \"PriceQuarterly\" = 2799, \"PriceHalfYearly\" = 4990 WHERE \"Code\" = 'growth';\r\n" +
            "UPDATE plans SET \"PriceQuarterly\" = 4199, \"PriceHalfYearly\" = 7490 WHERE \"Code\" = 'pro';");
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the columns discards their values. Re-applying Up restores only the three
        // seeded rows.
        migrationBuilder.DropColumn(
            name: "PriceHalfYearly",
            table: "plans");

        migrationBuilder.DropColumn(
            name: "PriceQuarterly",
            table: "plans");
    }
}
