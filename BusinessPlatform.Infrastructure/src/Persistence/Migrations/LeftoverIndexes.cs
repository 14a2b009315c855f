using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <summary>
/// Adds two indexes:
///
///   1. <c>ix_stock_balances_variant</c> on <c>stock_balances(BusinessId, VariantId)
///      WHERE VariantId IS NOT NULL</c> — a partial index for per-variant
///      stock lookups.
///
///   2. <c>ix_cashbook_entries_date</c> on <c>cashbook_entries(BusinessId,
///      Date DESC, CreatedAtUtc DESC)</c> — supports the date-ordered cashbook
///      listing.
///
/// Notes:
///   * Existing column types are left unchanged.
///   * <c>CREATE INDEX CONCURRENTLY</c> + <c>DROP INDEX CONCURRENTLY</c> with a
///     drop-first prelude avoid taking an ACCESS EXCLUSIVE lock on a busy
///     table. Each statement suppresses the transaction because Postgres
///     rejects CONCURRENTLY inside a transaction.
///   * Reversible (Down drops both).
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20261114114738_LeftoverIndexes")]
public partial class LeftoverIndexes : Migration
{
    /// <summary>
    /// Recreates the stock-balance variant index and the cashbook date index.
    /// </summary>
    /// <param name="migrationBuilder">Migration builder used to script Postgres DDL for this schema step.</param>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Dropping first matters because a failed CREATE INDEX CONCURRENTLY leaves an invalid
        // index behind under the same name, and IF NOT EXISTS would then skip rebuilding it;
        // dropping it first lets a rerun build it again.
        migrationBuilder.Sql(
            "DROP INDEX CONCURRENTLY IF EXISTS ix_stock_balances_variant;",
            suppressTransaction: true);
        migrationBuilder.Sql(
            "DROP INDEX CONCURRENTLY IF EXISTS ix_cashbook_entries_date;",
            suppressTransaction: true);

        // The partial predicate keeps rows with a null VariantId out of the index, so only queries
        // that filter on a non-null VariantId can use it.
        migrationBuilder.Sql(
            "CREATE INDEX CONCURRENTLY IF NOT EXISTS ix_stock_balances_variant ON stock_balances (\"BusinessId\", \"VariantId\") WHERE \"VariantId\" IS NOT NULL;",
            suppressTransaction: true);
        // The key order matches a per-business listing sorted by Date then CreatedAtUtc, both
        // newest first, so those rows can be read in index order without a sort.
        migrationBuilder.Sql(
            "CREATE INDEX CONCURRENTLY IF NOT EXISTS ix_cashbook_entries_date ON cashbook_entries (\"BusinessId\", \"Date\" DESC, \"CreatedAtUtc\" DESC);",
            suppressTransaction: true);
    }

    /// <summary>
    /// IF EXISTS lets Down run even when Up failed part-way and left either index missing.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.Sql(
            "DROP INDEX CONCURRENTLY IF EXISTS ix_stock_balances_variant;",
            suppressTransaction: true);
        migrationBuilder.Sql(
            "DROP INDEX CONCURRENTLY IF EXISTS ix_cashbook_entries_date;",
            suppressTransaction: true);
    }
}
