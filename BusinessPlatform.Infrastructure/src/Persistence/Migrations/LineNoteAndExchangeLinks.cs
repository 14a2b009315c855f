/*
 * Extends the sales schema with three nullable columns: a uuid ExchangeInvoiceId on returns, a
 * uuid ExchangeOfInvoiceId on invoices and a 200-character Note on invoice lines, plus a filtered
 * index on invoices. Down undoes each change, dropping the index before its column.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116004655_LineNoteAndExchangeLinks")]
    public partial class LineNoteAndExchangeLinks : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows stay valid without a default value.
            migrationBuilder.AddColumn<Guid>(
                name: "ExchangeInvoiceId",
                table: "sales_returns",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ExchangeOfInvoiceId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Note",
                table: "sales_invoice_lines",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            // The filter leaves out invoices whose ExchangeOfInvoiceId is null, so the index holds
            // only linked invoices; the column name is quoted because PostgreSQL folds unquoted
            // identifiers to lowercase.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_ExchangeOfInvoiceId",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "ExchangeOfInvoiceId" },
                filter: "\"ExchangeOfInvoiceId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is removed first, reversing the order in which Up built it.
            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_ExchangeOfInvoiceId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "ExchangeInvoiceId",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "ExchangeOfInvoiceId",
                table: "sales_invoices");

            // Dropping these columns discards any values stored in them.
            migrationBuilder.DropColumn(
                name: "Note",
                table: "sales_invoice_lines");
        }
    }
}
