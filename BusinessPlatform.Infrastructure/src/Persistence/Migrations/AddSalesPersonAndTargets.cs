/*
 * An Entity Framework Core migration that links sales documents to a salesperson and adds a table
 * of per-employee sales targets. Up adds a nullable SalesPersonId uuid column to sales_returns,
 * sales_invoices and quotations, creates sales_targets, and then builds indexes over those
 * columns. Down undoes this in reverse: it drops the table, then the two filtered indexes, then
 * the three columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddSalesPersonAndTargets : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing rows get NULL and need no default or backfill.
            migrationBuilder.AddColumn<Guid>(
                name: "SalesPersonId",
                table: "sales_returns",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "SalesPersonId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "SalesPersonId",
                table: "quotations",
                type: "uuid",
                nullable: true);

            // Only a primary key is declared, with no foreign key constraints. numeric(18,4) holds
            // up to 14 integer digits plus 4 decimals. numeric(7,4) tops out at 999.9999, so a
            // value such as 12.5 is stored as 12.5000.
            migrationBuilder.CreateTable(
                name: "sales_targets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "uuid", nullable: false),
                    Period = table.Column<int>(type: "integer", nullable: false),
                    StartDate = table.Column<DateOnly>(type: "date", nullable: false),
                    EndDate = table.Column<DateOnly>(type: "date", nullable: false),
                    TargetAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CommissionMode = table.Column<int>(type: "integer", nullable: false),
                    CommissionPercent = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sales_targets", x => x.Id);
                });

            // The index is built after its column is added, because it needs that column to exist.
            // The filter leaves out rows whose SalesPersonId is NULL. The column order suits
            // lookups by business and salesperson across a range of dates.
            migrationBuilder.CreateIndex(
                name: "IX_sales_returns_BusinessId_SalesPersonId_Date",
                table: "sales_returns",
                columns: new[] { "BusinessId", "SalesPersonId", "Date" },
                filter: "\"SalesPersonId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_SalesPersonId_Date",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "SalesPersonId", "Date" },
                filter: "\"SalesPersonId\" IS NOT NULL");

            // This is unique, and all four columns are non-nullable. A second row with the same
            // business, employee, Period and StartDate makes the insert fail.
            migrationBuilder.CreateIndex(
                name: "IX_sales_targets_BusinessId_EmployeeId_Period_StartDate",
                table: "sales_targets",
                columns: new[] { "BusinessId", "EmployeeId", "Period", "StartDate" },
                unique: true);

            // This is a non-unique index for finding a business's targets by their date range.
            migrationBuilder.CreateIndex(
                name: "IX_sales_targets_BusinessId_StartDate_EndDate",
                table: "sales_targets",
                columns: new[] { "BusinessId", "StartDate", "EndDate" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its own indexes, so they need no DropIndex calls.
            migrationBuilder.DropTable(
                name: "sales_targets");

            // The indexes are dropped before the columns they cover.
            migrationBuilder.DropIndex(
                name: "IX_sales_returns_BusinessId_SalesPersonId_Date",
                table: "sales_returns");

            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_SalesPersonId_Date",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "SalesPersonId",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "SalesPersonId",
                table: "sales_invoices");

            // No index was created on quotations, so only the column is dropped. Any salesperson
            // values stored in these columns are lost.
            migrationBuilder.DropColumn(
                name: "SalesPersonId",
                table: "quotations");
        }
    }
}
