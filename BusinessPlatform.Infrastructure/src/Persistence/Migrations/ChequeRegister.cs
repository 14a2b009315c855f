/*
 * Adds five nullable cheque columns to the payments table and a filtered composite index over
 * them. Down undoes this by dropping the index first and then the columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261115120701_ChequeRegister")]
    public partial class ChequeRegister : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every new column is nullable, so existing payment rows stay valid without a default
            // value.
            migrationBuilder.AddColumn<string>(
                name: "ChequeBank",
                table: "payments",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);

            // The date column type carries no time part, matching the DateOnly property type.
            migrationBuilder.AddColumn<DateOnly>(
                name: "ChequeDate",
                table: "payments",
                type: "date",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ChequeNo",
                table: "payments",
                type: "character varying(40)",
                maxLength: 40,
                nullable: true);

            migrationBuilder.AddColumn<DateOnly>(
                name: "ChequeSettledOn",
                table: "payments",
                type: "date",
                nullable: true);

            // Only rows with a non-null status are covered by the index below.
            migrationBuilder.AddColumn<int>(
                name: "ChequeStatus",
                table: "payments",
                type: "integer",
                nullable: true);

            // Column order supports lookups by BusinessId, then status, then a date range. The
            // filter keeps rows without a cheque status out of the index. The quoted name matches
            // the mixed-case column exactly.
            migrationBuilder.CreateIndex(
                name: "IX_payments_BusinessId_ChequeStatus_ChequeDate",
                table: "payments",
                columns: new[] { "BusinessId", "ChequeStatus", "ChequeDate" },
                filter: "\"ChequeStatus\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before the columns it references.
            migrationBuilder.DropIndex(
                name: "IX_payments_BusinessId_ChequeStatus_ChequeDate",
                table: "payments");

            // Dropping these columns discards any cheque data stored in them.
            migrationBuilder.DropColumn(
                name: "ChequeBank",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ChequeDate",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ChequeNo",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ChequeSettledOn",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ChequeStatus",
                table: "payments");
        }
    }
}
