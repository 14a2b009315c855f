/*
 * Adds two columns to the affiliates table when the AppDbContext migration is applied, and drops
 * them when it is rolled back. Up adds a required flag and an optional percentage, and Down
 * removes the same two columns.
 */
namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
    using Microsoft.EntityFrameworkCore.Storage.Json;

    [DbContext(typeof(AppDbContext))]
    [Migration("20260817070556_AddAffiliateLifetimeCommissionRate")]
    public partial class AddAffiliateLifetimeCommissionRate : Migration
    {
        public AddAffiliateLifetimeCommissionRate()
        {
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills existing rows, so the column can be NOT NULL without
            // failing on a table that already has data.
            migrationBuilder.AddColumn<bool>(
                name: "RecurringCommission",
                table: "affiliates",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // numeric(7,4) allows three integer digits and four decimal places, so 12.5 is stored
            // as 12.5000 and the largest value is 999.9999; existing rows get NULL.
            migrationBuilder.AddColumn<decimal>(
                name: "RecurringCommissionPercent",
                table: "affiliates",
                type: "numeric(7,4)",
                precision: 7,
                scale: 4,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards any values stored in them.
            migrationBuilder.DropColumn(
                name: "RecurringCommission",
                table: "affiliates");

            migrationBuilder.DropColumn(
                name: "RecurringCommissionPercent",
                table: "affiliates");
        }
    }
}
