/*
 * Adds six nullable cheque-related columns to the payments table in Up and drops the same six in
 * Down, so applying and then rolling back leaves the table as it was. Because every column is
 * nullable and has no default, existing payment rows simply get NULL in each new column.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116012543_ChequeReviewFixes")]
    public partial class ChequeReviewFixes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // numeric(18,4) keeps four digits after the decimal point and fourteen before it, so a
            // value such as 12345678901234.5678 fits but a fifteenth integer digit does not.
            migrationBuilder.AddColumn<decimal>(
                name: "ChequeBounceCharge",
                table: "payments",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            // PostgreSQL date holds only a calendar day with no time part, which matches DateOnly.
            migrationBuilder.AddColumn<DateOnly>(
                name: "ChequeBounceChargeOn",
                table: "payments",
                type: "date",
                nullable: true);

            // PostgreSQL timestamp with time zone stores an instant normalized to UTC rather than
            // the original offset.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "ChequeBouncedAtUtc",
                table: "payments",
                type: "timestamp with time zone",
                nullable: true);

            // No foreign key or index is declared for this or the next two uuid columns, so the
            // database does not check that the ids they hold exist.
            migrationBuilder.AddColumn<Guid>(
                name: "ChequeBouncedByUserId",
                table: "payments",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ChequeClearInPaymentId",
                table: "payments",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ChequeClearOutPaymentId",
                table: "payments",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns deletes any values stored in them, so a rollback loses that
            // data.
            migrationBuilder.DropColumn(
                name: "ChequeBounceCharge",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ChequeBounceChargeOn",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ChequeBouncedAtUtc",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ChequeBouncedByUserId",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ChequeClearInPaymentId",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ChequeClearOutPaymentId",
                table: "payments");
        }
    }
}
