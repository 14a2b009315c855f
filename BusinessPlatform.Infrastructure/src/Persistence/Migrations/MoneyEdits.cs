/*
 * Adds three nullable columns to the cashbook_entries table when applied and drops the same three
 * when rolled back, so existing rows simply hold null in each new column.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116205409_MoneyEdits")]
    public partial class MoneyEdits : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column needs no default for rows already in the table; timestamp
            // with time zone is the PostgreSQL type Npgsql uses for DateTimeOffset.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CorrectedAtUtc",
                table: "cashbook_entries",
                type: "timestamp with time zone",
                nullable: true);

            // Plain uuid column: no foreign key or index is added, so the database does not check
            // that a value matches an existing entry.
            migrationBuilder.AddColumn<Guid>(
                name: "ReplacedByEntryId",
                table: "cashbook_entries",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ReplacesEntryId",
                table: "cashbook_entries",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards any values already stored in them.
            migrationBuilder.DropColumn(
                name: "CorrectedAtUtc",
                table: "cashbook_entries");

            migrationBuilder.DropColumn(
                name: "ReplacedByEntryId",
                table: "cashbook_entries");

            migrationBuilder.DropColumn(
                name: "ReplacesEntryId",
                table: "cashbook_entries");
        }
    }
}
