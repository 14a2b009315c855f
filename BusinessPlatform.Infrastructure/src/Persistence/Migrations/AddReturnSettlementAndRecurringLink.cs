/*
 * Adds a nullable recurring-invoice reference and two return amounts to sales_invoices, backfills
 * the amounts from existing sales returns, and moves affected invoices to status 10 or 11. Up
 * changes the schema first, then runs two SQL updates in order. Down removes the new indexes and
 * columns and restores the due-date index's earlier filter.
 */
namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    using System;
    using Microsoft.EntityFrameworkCore.Migrations;

    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(BusinessPlatform.Infrastructure.Persistence.AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260706182842_AddReturnSettlementAndRecurringLink")]
    public partial class AddReturnSettlementAndRecurringLink : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropped so it can be rebuilt below with a filter that also covers status 11.
            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_DueDate",
                table: "sales_invoices");

            migrationBuilder.AddColumn<Guid>(
                name: "RecurringInvoiceId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            // The default of 0 lets this non-null column be added to existing rows, and invoices
            // with no returns keep 0.
            migrationBuilder.AddColumn<decimal>(
                name: "ReturnSettled",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "ReturnedTotal",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_DueDate",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "DueDate" },
                filter: "\"Status\" IN (1,2,11)");

            // Only rows with a recurring link are indexed.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_RecurringInvoiceId",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "RecurringInvoiceId" },
                filter: "\"RecurringInvoiceId\" IS NOT NULL");

            // Sums each invoice's returns, excluding status 9, and caps ReturnSettled at the
            // unpaid balance, never below zero. Example: GrandTotal 100, PaidAmount 70,
            // RewardRedeemed 0 and returns of 50 give ReturnedTotal 50 and ReturnSettled LEAST(50,
            // 30) = 30.
            migrationBuilder.Sql("WITH ret AS (\r\n" +
"    SELECT \"SalesInvoiceId\" AS inv_id, SUM(\"GrandTotal\") AS returned\r\n" +
"    FROM sales_returns\r\n" +
"    WHERE \"SalesInvoiceId\" IS NOT NULL AND \"Status\" <> 9\r\n" +
"    GROUP BY \"SalesInvoiceId\"\r\n" +
")\r\n" +
"UPDATE sales_invoices i\r\n" +
"SET \"ReturnedTotal\" = ret.returned,\r\n" +
"    \"ReturnSettled\" = LEAST(ret.returned, GREATEST(0, i.\"GrandTotal\" - i.\"PaidAmount\" - i.\"RewardRedeemed\"))\r\n" +
"FROM ret\r\n" +
"WHERE i.\"Id\" = ret.inv_id;");

            // Must run after the backfill because it reads ReturnedTotal. The 0.005 margin absorbs
            // rounding, so on a 100 invoice, returns of 99.996 give 10 and returns of 50 give 11.
            // Invoices in status 0 or 9 are left unchanged.
            migrationBuilder.Sql("UPDATE sales_invoices\r\n" +
"SET \"Status\" = CASE\r\n" +
"    WHEN \"ReturnedTotal\" >= \"GrandTotal\" - 0.005 THEN 10\r\n" +
"    ELSE 11\r\n" +
"END\r\n" +
"WHERE \"ReturnedTotal\" > 0.005 AND \"Status\" NOT IN (0, 9);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Indexes are dropped before the columns because one index is built on
            // RecurringInvoiceId.
            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_DueDate",
                table: "sales_invoices");

            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_RecurringInvoiceId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "RecurringInvoiceId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "ReturnSettled",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "ReturnedTotal",
                table: "sales_invoices");

            // Rebuilt with its earlier filter of statuses 1 and 2 only.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_DueDate",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "DueDate" },
                filter: "\"Status\" IN (1,2)");
        }
    }
}
