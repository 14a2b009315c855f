/*
 * Replaces the partial indexes on sales_invoice_lines used for per-business provider and referrer
 * lookups with versions that also carry invoice id and commission, so such queries can be answered
 * from the index alone. Every statement runs concurrently and outside a transaction, which
 * PostgreSQL requires for CONCURRENTLY.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261117141313_Perf6Indexes")]
    /// <inheritdoc />
    public partial class Perf6Indexes : Migration
    {
        /// <summary>
        /// Rows with a null ServiceProviderId are left out of the index.
        /// </summary>
        private const string Provider =
            "CREATE INDEX CONCURRENTLY IF NOT EXISTS ix_sales_invoice_lines_provider " +
            "ON sales_invoice_lines (\"BusinessId\", \"ServiceProviderId\") " +
            "INCLUDE (\"SalesInvoiceId\", \"CommissionAmount\") " +
            "WHERE \"ServiceProviderId\" IS NOT NULL;";

        private const string Referrer =
            "CREATE INDEX CONCURRENTLY IF NOT EXISTS ix_sales_invoice_lines_referrer " +
            "ON sales_invoice_lines (\"BusinessId\", \"ReferrerId\") " +
            "INCLUDE (\"SalesInvoiceId\", \"ReferrerCommission\") " +
            "WHERE \"ReferrerId\" IS NOT NULL;";

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Dropping first ensures a rerun builds this definition, since IF NOT EXISTS would
            // keep an existing same-named index unchanged.
            migrationBuilder.Sql("DROP INDEX CONCURRENTLY IF EXISTS ix_sales_invoice_lines_provider;", suppressTransaction: true);
            migrationBuilder.Sql("DROP INDEX CONCURRENTLY IF EXISTS ix_sales_invoice_lines_referrer;", suppressTransaction: true);
            migrationBuilder.Sql(Provider, suppressTransaction: true);
            migrationBuilder.Sql(Referrer, suppressTransaction: true);

            // The old referrer index is dropped only after its replacement exists, so referrer
            // lookups stay indexed throughout.
            migrationBuilder.Sql("DROP INDEX CONCURRENTLY IF EXISTS \"IX_sales_invoice_lines_BusinessId_ReferrerId\";", suppressTransaction: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The old index is rebuilt before the new ones go, for the same reason.
            migrationBuilder.Sql(
                "CREATE INDEX CONCURRENTLY IF NOT EXISTS \"IX_sales_invoice_lines_BusinessId_ReferrerId\" " +
                "ON sales_invoice_lines (\"BusinessId\", \"ReferrerId\") WHERE \"ReferrerId\" IS NOT NULL;", suppressTransaction: true);
            migrationBuilder.Sql("DROP INDEX CONCURRENTLY IF EXISTS ix_sales_invoice_lines_referrer;", suppressTransaction: true);
            // Afterwards no provider index remains.
            migrationBuilder.Sql("DROP INDEX CONCURRENTLY IF EXISTS ix_sales_invoice_lines_provider;", suppressTransaction: true);
        }
    }
}
