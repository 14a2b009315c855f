/*
 * Prepares the database for mobile sync with an Entity Framework Core migration. Up adds a
 * nullable uuid ClientRef column to stock_adjustments, payments and cashbook_entries. It then
 * copies CreatedAtUtc into empty UpdatedAtUtc values on sixteen tables and gives those same
 * sixteen tables a (BusinessId, UpdatedAtUtc) index. It also puts a unique filtered (BusinessId,
 * ClientRef) index on each of the three new columns. Down drops every index Up created and then
 * the three columns, but leaves the backfilled UpdatedAtUtc values in place.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20260822163630_AddMobileSyncSupport")]
public partial class AddMobileSyncSupport : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // ClientRef is nullable, so existing rows need no value and simply hold null. The Guid
        // maps to the PostgreSQL uuid type given here.
        migrationBuilder.AddColumn<Guid>(
            name: "ClientRef",
            table: "stock_adjustments",
            type: "uuid",
            nullable: true);

        // The column has to exist before the unique index further down can reference it.
        migrationBuilder.AddColumn<Guid>(
            name: "ClientRef",
            table: "payments",
            type: "uuid",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "ClientRef",
            table: "cashbook_entries",
            type: "uuid",
            nullable: true);

        // Backfill existing rows so UpdatedAtUtc holds their creation time
        // instead of null.
        const string backfillSql =
            "UPDATE \"{0}\" SET \"UpdatedAtUtc\" = \"CreatedAtUtc\" WHERE \"UpdatedAtUtc\" IS NULL;";

        // string.Format puts the table name inside double quotes as a quoted PostgreSQL
        // identifier, so "categories" yields UPDATE "categories" SET "UpdatedAtUtc" =
        // "CreatedAtUtc" WHERE "UpdatedAtUtc" IS NULL. suppressTransaction: true runs each
        // statement outside the migration's transaction, so a completed UPDATE stays committed
        // even if a later step fails. The IS NULL filter lets a rerun skip rows that are already
        // filled.
        migrationBuilder.Sql(string.Format(backfillSql, "categories"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "units"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "tax_codes"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "warehouses"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "products"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "product_units"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "product_variants"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "product_barcodes"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "parties"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "financial_accounts"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "cashbook_categories"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "stock_balances"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "sales_invoices"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "payments"), suppressTransaction: true);
        migrationBuilder.Sql(string.Format(backfillSql, "cashbook_entries"), suppressTransaction: true);
        // This is the last of the sixteen backfilled tables. Each of them also receives a
        // BusinessId/UpdatedAtUtc index below, and those indexes are built after the backfill has
        // run.
        migrationBuilder.Sql(string.Format(backfillSql, "stock_movements"), suppressTransaction: true);

        // BusinessId is the leading key, so a lookup scoped to one business can scan or order by
        // UpdatedAtUtc inside that business. The index is not unique, so rows may share a
        // timestamp.
        migrationBuilder.CreateIndex(
            name: "IX_warehouses_BusinessId_UpdatedAtUtc",
            table: "warehouses",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_units_BusinessId_UpdatedAtUtc",
            table: "units",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_tax_codes_BusinessId_UpdatedAtUtc",
            table: "tax_codes",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_stock_movements_BusinessId_UpdatedAtUtc",
            table: "stock_movements",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_stock_balances_BusinessId_UpdatedAtUtc",
            table: "stock_balances",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        // The index is unique only where ClientRef is not null. For example, a second row with
        // business B and ClientRef X is rejected, while X under business C is accepted. Rows with
        // a null ClientRef are left out of the index, so any number of them may exist.
        migrationBuilder.CreateIndex(
            name: "IX_stock_adjustments_BusinessId_ClientRef",
            table: "stock_adjustments",
            columns: new[] { "BusinessId", "ClientRef" },
            unique: true,
            filter: "\"ClientRef\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_sales_invoices_BusinessId_UpdatedAtUtc",
            table: "sales_invoices",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_products_BusinessId_UpdatedAtUtc",
            table: "products",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_product_variants_BusinessId_UpdatedAtUtc",
            table: "product_variants",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_product_units_BusinessId_UpdatedAtUtc",
            table: "product_units",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_product_barcodes_BusinessId_UpdatedAtUtc",
            table: "product_barcodes",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        // payments has the same uniqueness rule as stock_adjustments. It also gets the
        // UpdatedAtUtc index that follows, so it carries both kinds of index.
        migrationBuilder.CreateIndex(
            name: "IX_payments_BusinessId_ClientRef",
            table: "payments",
            columns: new[] { "BusinessId", "ClientRef" },
            unique: true,
            filter: "\"ClientRef\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_payments_BusinessId_UpdatedAtUtc",
            table: "payments",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_parties_BusinessId_UpdatedAtUtc",
            table: "parties",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_financial_accounts_BusinessId_UpdatedAtUtc",
            table: "financial_accounts",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_categories_BusinessId_UpdatedAtUtc",
            table: "categories",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        // cashbook_entries is the third table with both a ClientRef uniqueness index and an
        // UpdatedAtUtc index.
        migrationBuilder.CreateIndex(
            name: "IX_cashbook_entries_BusinessId_ClientRef",
            table: "cashbook_entries",
            columns: new[] { "BusinessId", "ClientRef" },
            unique: true,
            filter: "\"ClientRef\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_cashbook_entries_BusinessId_UpdatedAtUtc",
            table: "cashbook_entries",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });

        // This is the last of the sixteen UpdatedAtUtc indexes, one for each backfilled table.
        migrationBuilder.CreateIndex(
            name: "IX_cashbook_categories_BusinessId_UpdatedAtUtc",
            table: "cashbook_categories",
            columns: new[] { "BusinessId", "UpdatedAtUtc" });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Indexes are dropped by the exact names Up gave them. Renaming one in Up without changing
        // it here would make Down fail on that drop.
        migrationBuilder.DropIndex(
            name: "IX_warehouses_BusinessId_UpdatedAtUtc",
            table: "warehouses");

        migrationBuilder.DropIndex(
            name: "IX_units_BusinessId_UpdatedAtUtc",
            table: "units");

        migrationBuilder.DropIndex(
            name: "IX_tax_codes_BusinessId_UpdatedAtUtc",
            table: "tax_codes");

        migrationBuilder.DropIndex(
            name: "IX_stock_movements_BusinessId_UpdatedAtUtc",
            table: "stock_movements");

        migrationBuilder.DropIndex(
            name: "IX_stock_balances_BusinessId_UpdatedAtUtc",
            table: "stock_balances");

        // The ClientRef indexes are dropped here, before the ClientRef columns themselves are
        // removed at the end of Down.
        migrationBuilder.DropIndex(
            name: "IX_stock_adjustments_BusinessId_ClientRef",
            table: "stock_adjustments");

        migrationBuilder.DropIndex(
            name: "IX_sales_invoices_BusinessId_UpdatedAtUtc",
            table: "sales_invoices");

        migrationBuilder.DropIndex(
            name: "IX_products_BusinessId_UpdatedAtUtc",
            table: "products");

        migrationBuilder.DropIndex(
            name: "IX_product_variants_BusinessId_UpdatedAtUtc",
            table: "product_variants");

        migrationBuilder.DropIndex(
            name: "IX_product_units_BusinessId_UpdatedAtUtc",
            table: "product_units");

        migrationBuilder.DropIndex(
            name: "IX_product_barcodes_BusinessId_UpdatedAtUtc",
            table: "product_barcodes");

        migrationBuilder.DropIndex(
            name: "IX_payments_BusinessId_ClientRef",
            table: "payments");

        migrationBuilder.DropIndex(
            name: "IX_payments_BusinessId_UpdatedAtUtc",
            table: "payments");

        migrationBuilder.DropIndex(
            name: "IX_parties_BusinessId_UpdatedAtUtc",
            table: "parties");

        migrationBuilder.DropIndex(
            name: "IX_financial_accounts_BusinessId_UpdatedAtUtc",
            table: "financial_accounts");

        migrationBuilder.DropIndex(
            name: "IX_categories_BusinessId_UpdatedAtUtc",
            table: "categories");

        migrationBuilder.DropIndex(
            name: "IX_cashbook_entries_BusinessId_ClientRef",
            table: "cashbook_entries");

        migrationBuilder.DropIndex(
            name: "IX_cashbook_entries_BusinessId_UpdatedAtUtc",
            table: "cashbook_entries");

        migrationBuilder.DropIndex(
            name: "IX_cashbook_categories_BusinessId_UpdatedAtUtc",
            table: "cashbook_categories");

        // The columns are dropped only after every index on them is gone. Any ClientRef values
        // written since Up ran are lost, and the UpdatedAtUtc values copied by the backfill are
        // not reset to null.
        migrationBuilder.DropColumn(
            name: "ClientRef",
            table: "stock_adjustments");

        migrationBuilder.DropColumn(
            name: "ClientRef",
            table: "payments");

        migrationBuilder.DropColumn(
            name: "ClientRef",
            table: "cashbook_entries");
    }
}
