/*
 * An Entity Framework Core migration that adds two nullable columns to the recurring_invoices
 * table in Up and drops the same two in Down, so applying and then reverting it leaves the table
 * schema as it was.
 */
#nullable disable

using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116013758_RecurringReviewFixes")]
    public partial class RecurringReviewFixes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows simply hold null and the migration needs no default
            // value.
            migrationBuilder.AddColumn<DateOnly>(
                name: "BackBillFrom",
                table: "recurring_invoices",
                type: "date",
                nullable: true);

            // The 300-character limit is enforced by the column type itself, so longer strings are
            // rejected by the database.
            migrationBuilder.AddColumn<string>(
                name: "LastError",
                table: "recurring_invoices",
                type: "character varying(300)",
                maxLength: 300,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverting discards whatever values these columns hold; the data cannot be recovered
            // by reapplying Up.
            migrationBuilder.DropColumn(
                name: "BackBillFrom",
                table: "recurring_invoices");

            migrationBuilder.DropColumn(
                name: "LastError",
                table: "recurring_invoices");
        }
    }
}
