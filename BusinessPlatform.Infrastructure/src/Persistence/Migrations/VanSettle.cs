/*
 * Entity Framework Core migration that extends the van_trips table with six columns on Up and
 * removes the same six on Down. Two are non-nullable numeric(18,4) values defaulting to 0, and
 * four are nullable, two integers and two uuids, so rows already in the table stay valid without a
 * backfill.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116011725_VanSettle")]
    public partial class VanSettle : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0 gives existing rows a value, so the NOT NULL column can be added to
            // a populated table; numeric(18,4) allows 14 integer digits and 4 decimals, for
            // example 12345.6789.
            migrationBuilder.AddColumn<decimal>(
                name: "CommissionBase",
                table: "van_trips",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Nullable, so existing rows are left null rather than given a value.
            migrationBuilder.AddColumn<int>(
                name: "CommissionBasis",
                table: "van_trips",
                type: "integer",
                nullable: true);

            // Only a uuid column is added, with no foreign key or index, so the database does not
            // check which row it points to.
            migrationBuilder.AddColumn<Guid>(
                name: "MissingAdjustmentId",
                table: "van_trips",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MissingMode",
                table: "van_trips",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "MissingPayId",
                table: "van_trips",
                type: "uuid",
                nullable: true);

            // Same type, precision and zero default as CommissionBase.
            migrationBuilder.AddColumn<decimal>(
                name: "MissingValue",
                table: "van_trips",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping deletes the stored values, so running Up again brings the columns back only
            // as 0 or null.
            migrationBuilder.DropColumn(
                name: "CommissionBase",
                table: "van_trips");

            migrationBuilder.DropColumn(
                name: "CommissionBasis",
                table: "van_trips");

            migrationBuilder.DropColumn(
                name: "MissingAdjustmentId",
                table: "van_trips");

            migrationBuilder.DropColumn(
                name: "MissingMode",
                table: "van_trips");

            migrationBuilder.DropColumn(
                name: "MissingPayId",
                table: "van_trips");

            migrationBuilder.DropColumn(
                name: "MissingValue",
                table: "van_trips");
        }
    }
}
