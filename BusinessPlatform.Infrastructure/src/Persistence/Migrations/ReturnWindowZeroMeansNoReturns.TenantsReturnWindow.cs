#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// A return window of 0 now means "no returns" (was: returns free during all trialing)
    /// and negative means unlimited — see Tenant.IsReturnWindowActive.
    /// An existing trial* channel selection freezes today's (incoherent) semantics, so those
    /// tenants take the new clock-starts-now 0 instead of a "select?" pill.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261007041040_ReturnWindowZeroMeansNoReturns")]
    public partial class ReturnWindowZeroMeansNoReturns : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only rows at exactly -1 with a config starting with 'trial' change; other negatives
            // keep meaning unlimited. PostgreSQL LIKE is case-sensitive, and rows with a null
            // config never match.
            migrationBuilder.Sql(@"
                UPDATE tenants SET return_window_days = 0
                 WHERE return_window_days = -1 AND config LIKE 'trial%';");
        }

        /// <summary>
        /// Rewritten rows can't be told apart from tenants already at 0, so nothing is reverted.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}
