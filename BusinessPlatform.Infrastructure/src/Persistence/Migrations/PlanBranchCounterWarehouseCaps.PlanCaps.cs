/*
 * Adds three required integer caps to plans, for branches, counters and warehouses. Every plan row
 * that already exists gets 0 for each cap. Down drops the three columns, along with any values set
 * in them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// PlanBranchCounterWarehouseCaps.cs beside this file alters a "plan_entitlements" table that
    /// this database does not have, so it stays out of the build; the caps go on plans here.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260927222217_PlanBranchCounterWarehouseCaps")]
    public partial class PlanBranchCounterWarehouseCaps : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Required integer; existing plans get 0 branches.
            migrationBuilder.AddColumn<int>(
                name: "MaxBranches",
                table: "plans",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Required integer; existing plans get 0 counters.
            migrationBuilder.AddColumn<int>(
                name: "MaxCounters",
                table: "plans",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Required integer; existing plans get 0 warehouses.
            migrationBuilder.AddColumn<int>(
                name: "MaxWarehouses",
                table: "plans",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards the cap stored in every plan.
            migrationBuilder.DropColumn(
                name: "MaxBranches",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "MaxCounters",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "MaxWarehouses",
                table: "plans");
        }
    }
}
