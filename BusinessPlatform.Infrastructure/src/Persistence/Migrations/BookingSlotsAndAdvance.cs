/*
 * Adds four booking columns (an advance amount, an optional payment id and an optional start and
 * end time of day) to the bookings table in Up, and drops the same four in Down. The migration id
 * in the attribute sets this migration's place in the order EF Core applies migrations to
 * AppDbContext's database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261106093000_BookingSlotsAndAdvance")]
    public partial class BookingSlotsAndAdvance : Migration
    {
        public BookingSlotsAndAdvance()
        {
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of 0, so bookings that already exist receive 0 instead
            // of breaking the NOT NULL rule; numeric(18,4) keeps four decimal places, e.g.
            // 1234.5678.
            migrationBuilder.AddColumn<decimal>(
                name: "Advance",
                table: "bookings",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Nullable, so existing rows get null; no foreign key or index is created for it here.
            migrationBuilder.AddColumn<Guid>(
                name: "AdvancePaymentId",
                table: "bookings",
                type: "uuid",
                nullable: true);

            // Stores a time of day only, with no date or offset; nullable so existing bookings
            // stay valid without a slot.
            migrationBuilder.AddColumn<TimeOnly>(
                name: "EndTime",
                table: "bookings",
                type: "time without time zone",
                nullable: true);

            migrationBuilder.AddColumn<TimeOnly>(
                name: "StartTime",
                table: "bookings",
                type: "time without time zone",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored advance values; rolling back cannot recover them.
            migrationBuilder.DropColumn(
                name: "Advance",
                table: "bookings");

            migrationBuilder.DropColumn(
                name: "AdvancePaymentId",
                table: "bookings");

            migrationBuilder.DropColumn(
                name: "EndTime",
                table: "bookings");

            migrationBuilder.DropColumn(
                name: "StartTime",
                table: "bookings");
        }
    }
}
