/*
 * Schema migration that adds billing, tax, reward-point and unit fields to storefront orders and
 * their lines, links storefront orders and sales invoices in both directions, and adds location
 * fields to businesses. Up adds all columns, then backfills the new links from invoices reached
 * through quotations, and only after that builds the indexes. Down drops the indexes first and
 * then every column Up added.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260926175407_OnlineOrdersDirectBilling")]
    public partial class OnlineOrdersDirectBilling : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of 0, so rows already in the table get a value when the
            // column is added; numeric(18,4) holds up to 14 integer digits and 4 decimal places.
            migrationBuilder.AddColumn<decimal>(
                name: "OtherCharge",
                table: "storefront_orders",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<string>(
                name: "OtherChargeLabel",
                table: "storefront_orders",
                type: "character varying(60)",
                maxLength: 60,
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "SalesInvoiceId",
                table: "storefront_orders",
                type: "uuid",
                nullable: true);

            // Nullable, so existing orders start with no timestamp; the backfill below changes
            // Status but does not set this column, so backfilled orders keep it null.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "StatusChangedAtUtc",
                table: "storefront_orders",
                type: "timestamp with time zone",
                nullable: true);

            // Same non-null, default-0 pattern as OtherCharge, so existing orders read as carrying
            // no tax amount.
            migrationBuilder.AddColumn<decimal>(
                name: "TaxAmount",
                table: "storefront_orders",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // numeric(7,4) leaves 3 integer digits, so 999.9999 is the largest rate it stores;
            // nullable, so existing orders have no rate rather than a zero one.
            migrationBuilder.AddColumn<decimal>(
                name: "TaxRate",
                table: "storefront_orders",
                type: "numeric(7,4)",
                precision: 7,
                scale: 4,
                nullable: true);

            // The false default fills every existing order, since the column is non-nullable.
            migrationBuilder.AddColumn<bool>(
                name: "UseRewardPoints",
                table: "storefront_orders",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "UnitSymbol",
                table: "storefront_order_lines",
                type: "character varying(20)",
                maxLength: 20,
                nullable: true);

            // Counterpart of SalesInvoiceId on storefront_orders; the backfill fills this side
            // first and then copies each link back onto the order, so both sides point at each
            // other.
            migrationBuilder.AddColumn<Guid>(
                name: "StorefrontOrderId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Area",
                table: "businesses",
                type: "character varying(120)",
                maxLength: 120,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "District",
                table: "businesses",
                type: "character varying(60)",
                maxLength: 60,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Thana",
                table: "businesses",
                type: "character varying(80)",
                maxLength: 80,
                nullable: true);

            // ── Backfill ─────────────────────────────────────────────────────
            // Orders confirmed against the earlier flow already carry their bill
            // as an invoice. Re-point each one at that invoice (status → Invoiced)
            // so it never sits in "Confirmed" with no way to finish it.
            migrationBuilder.Sql(
@"UPDATE sales_invoices si
SET ""StorefrontOrderId"" = x.sid
FROM (
    SELECT DISTINCT ON (q.""StorefrontOrderId"") i.""Id"" AS iid, q.""StorefrontOrderId"" AS sid
    FROM sales_invoices i
    JOIN quotations q ON q.""Id"" = i.""QuotationId""
    WHERE q.""StorefrontOrderId"" IS NOT NULL AND i.""Status"" <> 9
    ORDER BY q.""StorefrontOrderId"", i.""CreatedAtUtc""
) x
WHERE si.""Id"" = x.iid;

UPDATE storefront_orders o
SET ""SalesInvoiceId"" = si.""Id"", ""Status"" = 2, ""Total"" = si.""GrandTotal""
FROM sales_invoices si
WHERE si.""StorefrontOrderId"" = o.""Id"" AND o.""Status"" <> 3;");

            // The filter keeps invoices with no order out of the index, so a business may have any
            // number of unlinked invoices but at most one invoice per order. The backfill's
            // DISTINCT ON keeps one invoice per order, the earliest by CreatedAtUtc, so the index
            // builds on migrated data. For example, an order with qualifying invoices created at
            // 10:00 and 11:00 links only the 10:00 one.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_StorefrontOrderId",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "StorefrontOrderId" },
                unique: true,
                filter: "\"StorefrontOrderId\" IS NOT NULL");

            // Non-unique lookup by District then Thana that covers only businesses whose
            // PublicSlug is set.
            migrationBuilder.CreateIndex(
                name: "IX_businesses_District_Thana",
                table: "businesses",
                columns: new[] { "District", "Thana" },
                filter: "\"PublicSlug\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The indexes are dropped before the columns they cover. Down does not reverse the
            // backfill's data changes, so orders keep the Status and Total values it wrote.
            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_StorefrontOrderId",
                table: "sales_invoices");

            migrationBuilder.DropIndex(
                name: "IX_businesses_District_Thana",
                table: "businesses");

            migrationBuilder.DropColumn(
                name: "OtherCharge",
                table: "storefront_orders");

            migrationBuilder.DropColumn(
                name: "OtherChargeLabel",
                table: "storefront_orders");

            migrationBuilder.DropColumn(
                name: "SalesInvoiceId",
                table: "storefront_orders");

            migrationBuilder.DropColumn(
                name: "StatusChangedAtUtc",
                table: "storefront_orders");

            migrationBuilder.DropColumn(
                name: "TaxAmount",
                table: "storefront_orders");

            migrationBuilder.DropColumn(
                name: "TaxRate",
                table: "storefront_orders");

            migrationBuilder.DropColumn(
                name: "UseRewardPoints",
                table: "storefront_orders");

            migrationBuilder.DropColumn(
                name: "UnitSymbol",
                table: "storefront_order_lines");

            migrationBuilder.DropColumn(
                name: "StorefrontOrderId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "Area",
                table: "businesses");

            migrationBuilder.DropColumn(
                name: "District",
                table: "businesses");

            migrationBuilder.DropColumn(
                name: "Thana",
                table: "businesses");
        }
    }
}
