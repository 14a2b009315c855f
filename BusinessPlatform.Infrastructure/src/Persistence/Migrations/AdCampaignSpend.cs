/*
 * Adds two non-nullable bigint columns, AdSpendKurus and DailyBudgetKurus, to the campaigns table
 * on upgrade and drops both again on rollback, so existing campaigns start with zero in each.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260930113936_AdCampaignSpend")]
    public partial class AdCampaignSpend : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0L fills every campaign row that already exists, which a NOT NULL
            // column needs before it can be added to a populated table.
            migrationBuilder.AddColumn<long>(
                name: "AdSpendKurus",
                table: "campaigns",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);

            // Built the same way as the spend column, so older campaigns read as a zero daily
            // budget rather than null.
            migrationBuilder.AddColumn<long>(
                name: "DailyBudgetKurus",
                table: "campaigns",
                type: "bigint",
                nullable: false,
                defaultValue: 0L);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column loses the stored spend values; reapplying Up brings them back
            // only as zero.
            migrationBuilder.DropColumn(
                name: "AdSpendKurus",
                table: "campaigns");

            migrationBuilder.DropColumn(
                name: "DailyBudgetKurus",
                table: "campaigns");
        }
    }
}
