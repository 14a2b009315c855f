/*
 * Adds five installment (EMI) columns to sales_invoices and a filtered index over business and
 * first due date; Down removes them. Up creates the index after the columns it references, and
 * Down drops it before them.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261003105512_SalesEmi")]
    public partial class SalesEmi : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable amount columns default to 0 so existing invoice rows get a value; scale
            // 4 keeps four decimals, e.g. 1234.5678.
            migrationBuilder.AddColumn<decimal>(
                name: "EmiDownPayment",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<DateOnly>(
                name: "EmiFirstDueDate",
                table: "sales_invoices",
                type: "date",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "EmiMarkup",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // numeric(9,4) holds at most 99999.9999, five digits before the point.
            migrationBuilder.AddColumn<decimal>(
                name: "EmiMarkupPercent",
                table: "sales_invoices",
                type: "numeric(9,4)",
                precision: 9,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Nullable, and the index filter below indexes only rows where this is set.
            migrationBuilder.AddColumn<int>(
                name: "EmiMonths",
                table: "sales_invoices",
                type: "integer",
                nullable: true);

            // The filter is raw SQL, so the mixed-case column name is double-quoted to match
            // exactly; rows without EmiMonths stay out of the index.
            migrationBuilder.CreateIndex(
                name: "ix_sales_invoices_emi",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "EmiFirstDueDate" },
                filter: "\"EmiMonths\" IS NOT NULL");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(name: "ix_sales_invoices_emi", table: "sales_invoices");
            // Dropping discards stored values; running Up again restores only zeros and nulls.
            migrationBuilder.DropColumn(name: "EmiDownPayment", table: "sales_invoices");
            migrationBuilder.DropColumn(name: "EmiFirstDueDate", table: "sales_invoices");
            migrationBuilder.DropColumn(name: "EmiMarkup", table: "sales_invoices");
            migrationBuilder.DropColumn(name: "EmiMarkupPercent", table: "sales_invoices");
            migrationBuilder.DropColumn(name: "EmiMonths", table: "sales_invoices");
        }
    }
}
