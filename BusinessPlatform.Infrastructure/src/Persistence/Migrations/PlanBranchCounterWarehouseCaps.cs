/*
 * An EF Core migration: Up adds three nullable integer cap columns to the plan_entitlements table,
 * and Down drops the same three columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260927222217_PlanBranchCounterWarehouseCaps")]
    public partial class PlanBranchCounterWarehouseCaps : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // These columns are nullable and have no default, so rows already in plan_entitlements
            // get NULL in each new column, and inserts that leave the columns out still succeed.
            migrationBuilder.AddColumn<int>(
                name: "max_branches",
                table: "plan_entitlements",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "max_counter_clients",
                table: "plan_entitlements",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "max_warehouses",
                table: "plan_entitlements",
                type: "integer",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values stored in them, so running Down and then Up
            // again leaves every row with NULL caps.
            migrationBuilder.DropColumn(
                name: "max_branches",
                table: "plan_entitlements");

            migrationBuilder.DropColumn(
                name: "max_counter_clients",
                table: "plan_entitlements");

            migrationBuilder.DropColumn(
                name: "max_warehouses",
                table: "plan_entitlements");
        }
    }
}
