/*
 * Migration whose Up step uses raw SQL to set payment method columns holding 'Cash' or 'Transfer'
 * to 0 in vendor billing profiles and vendor payments; Down is empty, so rolling back leaves the
 * rewritten values in place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260927140403_ManualPayMethodOnPayments")]
    public partial class ManualPayMethodOnPayments : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing rows: vendor-portal tablog (Cash/Transfer) osszevonasa a House/Shop karral.
            migrationBuilder.Sql(@"
                UPDATE ""VendorBillingProfiles"" SET ""ManualPayMethod"" = 0
                 WHERE ""ManualPayMethod"" IN ('Cash', 'Transfer');");
            // Each column is updated on its own, so a profile that matches in only one column
            // keeps its other value.
            migrationBuilder.Sql(@"
                UPDATE ""VendorBillingProfiles"" SET ""AutoPayMethod"" = 0
                 WHERE ""AutoPayMethod"" IN ('Cash', 'Transfer');");
            // Payment rows get the same mapping as the profile columns above.
            migrationBuilder.Sql(@"
                UPDATE ""VendorPayments"" SET ""Method"" = 0
                 WHERE ""Method"" IN ('Cash', 'Transfer');");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Visszafele nem kell szamsor-migracio (adat megmaradt).
        }
    }
}
