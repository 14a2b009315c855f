/*
 * Adds nine columns to cash_counts that hold the details of matching a cash count: the opening
 * amount, the money in and out, the expected amount, a kind, the denominations as JSON, a reason
 * code and text, and the id of an adjustment payment. Required columns get a default, so rows that
 * already exist are filled in rather than rejected: 0 for the four amounts and for Kind. Nullable
 * columns leave existing rows empty. Down drops all nine, and any values stored in them are lost.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// CashMatch.cs beside this file indexes a "BP_CorporateCashRecon" table that this database
    /// does not have, so it stays out of the build; the cash-match columns of cash_counts are added
    /// here.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116205412_CashMatch")]
    public partial class CashMatch : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable uuid with no foreign key, so no constraint checks that a payment with this
            // id exists.
            migrationBuilder.AddColumn<Guid>(
                name: "AdjustmentPaymentId",
                table: "cash_counts",
                type: "uuid",
                nullable: true);

            // Denominations are stored as jsonb; existing rows start with null.
            migrationBuilder.AddColumn<string>(
                name: "DenominationsJson",
                table: "cash_counts",
                type: "jsonb",
                maxLength: 256,
                nullable: true);

            // The four amounts share numeric(18,4), which holds 14 digits before the point and 4
            // after. Existing counts get 0 for each one.
            migrationBuilder.AddColumn<decimal>(
                name: "Expected",
                table: "cash_counts",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Money in; existing rows get 0.
            migrationBuilder.AddColumn<decimal>(
                name: "InTotal",
                table: "cash_counts",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Required integer; every existing count gets Kind 0.
            migrationBuilder.AddColumn<int>(
                name: "Kind",
                table: "cash_counts",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Opening amount; existing rows get 0.
            migrationBuilder.AddColumn<decimal>(
                name: "Opening",
                table: "cash_counts",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Money out; existing rows get 0.
            migrationBuilder.AddColumn<decimal>(
                name: "OutTotal",
                table: "cash_counts",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Nullable, so a count can be saved without a reason.
            migrationBuilder.AddColumn<int>(
                name: "ReasonCode",
                table: "cash_counts",
                type: "integer",
                nullable: true);

            // Free-text reason, at most 300 characters, null when not given.
            migrationBuilder.AddColumn<string>(
                name: "ReasonText",
                table: "cash_counts",
                type: "character varying(300)",
                maxLength: 300,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes the columns in the same order Up added them; none of them has an index
            // or key that has to be dropped first.
            migrationBuilder.DropColumn(
                name: "AdjustmentPaymentId",
                table: "cash_counts");

            migrationBuilder.DropColumn(
                name: "DenominationsJson",
                table: "cash_counts");

            migrationBuilder.DropColumn(
                name: "Expected",
                table: "cash_counts");

            migrationBuilder.DropColumn(
                name: "InTotal",
                table: "cash_counts");

            migrationBuilder.DropColumn(
                name: "Kind",
                table: "cash_counts");

            migrationBuilder.DropColumn(
                name: "Opening",
                table: "cash_counts");

            migrationBuilder.DropColumn(
                name: "OutTotal",
                table: "cash_counts");

            migrationBuilder.DropColumn(
                name: "ReasonCode",
                table: "cash_counts");

            migrationBuilder.DropColumn(
                name: "ReasonText",
                table: "cash_counts");
        }
    }
}
