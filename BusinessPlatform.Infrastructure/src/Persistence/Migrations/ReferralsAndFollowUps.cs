/*
 * Applies an Entity Framework Core schema change for PostgreSQL that adds referral tracking and
 * product follow-up reminders to existing tables. Up adds nullable link columns and zero- or
 * false-defaulted flag and amount columns, creates a per-provider referrer commission rules table,
 * and builds partial indexes that only cover rows where the filtered column is set. Down drops the
 * new table and indexes first, then removes every added column in turn.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116071948_ReferralsAndFollowUps")]
    public partial class ReferralsAndFollowUps : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable columns added to tables that already hold rows need a default, so
            // existing providers start with false and existing rows in later tables start at 0 or
            // false.
            migrationBuilder.AddColumn<bool>(
                name: "IsReferrer",
                table: "service_providers",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable so that invoices created before this change, or without a referral, keep a
            // null referrer.
            migrationBuilder.AddColumn<Guid>(
                name: "ReferrerId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            // numeric(18,4) keeps four decimal places and up to fourteen integer digits, so an
            // amount such as 1234.5678 is stored exactly.
            migrationBuilder.AddColumn<decimal>(
                name: "ReferrerCommission",
                table: "sales_invoice_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // numeric(7,4) allows at most three integer digits, so 12.5 is stored as 12.5000 and
            // the largest value it could hold is 999.9999.
            migrationBuilder.AddColumn<decimal>(
                name: "ReferrerCommissionPercent",
                table: "sales_invoice_lines",
                type: "numeric(7,4)",
                precision: 7,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<Guid>(
                name: "ReferrerId",
                table: "sales_invoice_lines",
                type: "uuid",
                nullable: true);

            // Both follow-up columns are nullable, so products without a follow-up keep null in
            // both.
            migrationBuilder.AddColumn<int>(
                name: "FollowUpDays",
                table: "products",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "FollowUpLabel",
                table: "products",
                type: "character varying(60)",
                maxLength: 60,
                nullable: true);

            // These two link columns let a reminder point at an invoice, an invoice line, or
            // neither, because both can be null.
            migrationBuilder.AddColumn<Guid>(
                name: "SalesInvoiceId",
                table: "custom_reminders",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "SalesInvoiceLineId",
                table: "custom_reminders",
                type: "uuid",
                nullable: true);

            // Existing reversal rows are marked as not referral-related through the false default.
            migrationBuilder.AddColumn<bool>(
                name: "IsReferral",
                table: "commission_reversals",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<Guid>(
                name: "ReferrerId",
                table: "appointments",
                type: "uuid",
                nullable: true);

            // A null CategoryId marks a rule that is not tied to one category; the two unique
            // indexes further down separate the two kinds of rule.
            migrationBuilder.CreateTable(
                name: "referrer_commission_rules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: true),
                    Percent = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    CreatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedById = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedById = table.Column<Guid>(type: "uuid", nullable: true),
                    ProviderId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_referrer_commission_rules", x => x.Id);
                    // Even though numeric(7,4) would accept values up to 999.9999, the check
                    // constraint rejects anything outside 0 to 100, so 100.0000 is accepted and
                    // 100.0001 is not.
                    table.CheckConstraint("ck_referrer_rule_percent", "\"Percent\" >= 0 AND \"Percent\" <= 100");
                });

            // The filter leaves rows without a referrer out of the index, so the index only grows
            // with referred lines.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoice_lines_BusinessId_ReferrerId",
                table: "sales_invoice_lines",
                columns: new[] { "BusinessId", "ReferrerId" },
                filter: "\"ReferrerId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_custom_reminders_BusinessId_SalesInvoiceId",
                table: "custom_reminders",
                columns: new[] { "BusinessId", "SalesInvoiceId" },
                filter: "\"SalesInvoiceId\" IS NOT NULL");

            // Because the index is unique on BusinessId and SalesInvoiceLineId, a business can
            // link at most one reminder to a given invoice line, while reminders with a null line
            // id are not limited.
            migrationBuilder.CreateIndex(
                name: "IX_custom_reminders_BusinessId_SalesInvoiceLineId",
                table: "custom_reminders",
                columns: new[] { "BusinessId", "SalesInvoiceLineId" },
                unique: true,
                filter: "\"SalesInvoiceLineId\" IS NOT NULL");

            // PostgreSQL treats NULLs as distinct in unique indexes, so a single three-column
            // index could not block two rules with a null category; this filtered index allows
            // only one such rule per business and provider.
            migrationBuilder.CreateIndex(
                name: "ux_referrer_rules_any",
                table: "referrer_commission_rules",
                columns: new[] { "BusinessId", "ProviderId" },
                unique: true,
                filter: "\"CategoryId\" IS NULL");

            // This index limits a business and provider to one rule per category, while the
            // previous index covers the null-category rule on its own.
            migrationBuilder.CreateIndex(
                name: "ux_referrer_rules_category",
                table: "referrer_commission_rules",
                columns: new[] { "BusinessId", "ProviderId", "CategoryId" },
                unique: true,
                filter: "\"CategoryId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the whole table also removes its two unique indexes, so only the indexes on
            // other tables are dropped separately below.
            migrationBuilder.DropTable(
                name: "referrer_commission_rules");

            // The indexes are dropped before the columns they cover, following the reverse of the
            // Up steps.
            migrationBuilder.DropIndex(
                name: "IX_sales_invoice_lines_BusinessId_ReferrerId",
                table: "sales_invoice_lines");

            migrationBuilder.DropIndex(
                name: "IX_custom_reminders_BusinessId_SalesInvoiceId",
                table: "custom_reminders");

            migrationBuilder.DropIndex(
                name: "IX_custom_reminders_BusinessId_SalesInvoiceLineId",
                table: "custom_reminders");

            // Removing these columns permanently deletes the referral and follow-up values stored
            // in them, so running Down does not preserve that data.
            migrationBuilder.DropColumn(
                name: "IsReferrer",
                table: "service_providers");

            migrationBuilder.DropColumn(
                name: "ReferrerId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "ReferrerCommission",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "ReferrerCommissionPercent",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "ReferrerId",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "FollowUpDays",
                table: "products");

            migrationBuilder.DropColumn(
                name: "FollowUpLabel",
                table: "products");

            migrationBuilder.DropColumn(
                name: "SalesInvoiceId",
                table: "custom_reminders");

            migrationBuilder.DropColumn(
                name: "SalesInvoiceLineId",
                table: "custom_reminders");

            migrationBuilder.DropColumn(
                name: "IsReferral",
                table: "commission_reversals");

            migrationBuilder.DropColumn(
                name: "ReferrerId",
                table: "appointments");
        }
    }
}
