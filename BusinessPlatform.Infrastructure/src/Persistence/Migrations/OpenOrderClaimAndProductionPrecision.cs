using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261114061642_OpenOrderClaimAndProductionPrecision")]
    public partial class OpenOrderClaimAndProductionPrecision : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Widening from numeric(18,4) to numeric(28,12) raises integer digits from 14 to 16
            // and decimals from 4 to 12, so every existing value fits unchanged. A value such as
            // 0.000123456789 is now kept whole instead of being rounded to 0.0001.
            migrationBuilder.AlterColumn<decimal>(
                name: "OutputValue",
                table: "production_batches",
                type: "numeric(28,12)",
                precision: 28,
                scale: 12,
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(18,4)",
                oldPrecision: 18,
                oldScale: 4);

            migrationBuilder.AlterColumn<decimal>(
                name: "IngredientCost",
                table: "production_batches",
                type: "numeric(28,12)",
                precision: 28,
                scale: 12,
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(18,4)",
                oldPrecision: 18,
                oldScale: 4);

            migrationBuilder.AlterColumn<decimal>(
                name: "Value",
                table: "production_batch_lines",
                type: "numeric(28,12)",
                precision: 28,
                scale: 12,
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(18,4)",
                oldPrecision: 18,
                oldScale: 4);

            // All three claim columns are nullable, so existing orders hold null in each after
            // this step.
            migrationBuilder.AddColumn<Guid>(
                name: "BillingClaimId",
                table: "open_orders",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "BillingClaimedByUserId",
                table: "open_orders",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "BillingClaimedUntilUtc",
                table: "open_orders",
                type: "timestamp with time zone",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the claim columns discards any claim that is held at the time of the
            // rollback.
            migrationBuilder.DropColumn(
                name: "BillingClaimId",
                table: "open_orders");

            migrationBuilder.DropColumn(
                name: "BillingClaimedByUserId",
                table: "open_orders");

            migrationBuilder.DropColumn(
                name: "BillingClaimedUntilUtc",
                table: "open_orders");

            // Narrowing back to numeric(18,4) rounds every value to four decimals, so
            // 0.000123456789 becomes 0.0001 and that precision cannot be restored. A value with
            // more than 14 integer digits makes this ALTER fail.
            migrationBuilder.AlterColumn<decimal>(
                name: "OutputValue",
                table: "production_batches",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(28,12)",
                oldPrecision: 28,
                oldScale: 12);

            migrationBuilder.AlterColumn<decimal>(
                name: "IngredientCost",
                table: "production_batches",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(28,12)",
                oldPrecision: 28,
                oldScale: 12);

            migrationBuilder.AlterColumn<decimal>(
                name: "Value",
                table: "production_batch_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                oldClrType: typeof(decimal),
                oldType: "numeric(28,12)",
                oldPrecision: 28,
                oldScale: 12);
        }
    }
}
