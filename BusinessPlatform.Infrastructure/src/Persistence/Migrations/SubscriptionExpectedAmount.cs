/*
 * Adds a nullable ExpectedAmount decimal column to the subscription_payments table when applied,
 * and drops it again when rolled back, so Up and Down are exact inverses.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261114170426_SubscriptionExpectedAmount")]
    /// <inheritdoc />
    public partial class SubscriptionExpectedAmount : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows get null and need no default;
            // numeric(18,4) allows 14 integer and 4 fractional digits, such as
            // 12345678901234.5678.
            migrationBuilder.AddColumn<decimal>(
                name: "ExpectedAmount",
                table: "subscription_payments",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every value stored in this column.
            migrationBuilder.DropColumn(
                name: "ExpectedAmount",
                table: "subscription_payments");
        }
    }
}
