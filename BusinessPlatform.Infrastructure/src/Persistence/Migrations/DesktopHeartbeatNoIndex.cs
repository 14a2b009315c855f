/*
 * Drops the PostgreSQL index on desktop_managed_businesses.HeartbeatAtUtc and rebuilds the
 * BusinessId index on desktop_link_backups, with every statement run outside a transaction.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BusinessPlatform.Infrastructure.Persistence;
namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261121023012_DesktopHeartbeatNoIndex")]
    public partial class DesktopHeartbeatNoIndex : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // CONCURRENTLY index operations cannot run inside a transaction block.
            migrationBuilder.Sql(@"DROP INDEX CONCURRENTLY IF EXISTS ""IX_desktop_managed_businesses_HeartbeatAtUtc"";", true);
            // Dropping first makes the next statement really rebuild the index, since CREATE INDEX
            // IF NOT EXISTS would otherwise skip it.
            migrationBuilder.Sql(@"DROP INDEX CONCURRENTLY IF EXISTS ""IX_desktop_link_backups_BusinessId"";", true);
            migrationBuilder.Sql(@"CREATE INDEX CONCURRENTLY IF NOT EXISTS ""IX_desktop_link_backups_BusinessId"" ON desktop_link_backups (""BusinessId"");", true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the heartbeat index is restored, because the rebuilt backups index keeps its
            // name and column and needs no reversal.
            migrationBuilder.Sql(@"CREATE INDEX CONCURRENTLY IF NOT EXISTS ""IX_desktop_managed_businesses_HeartbeatAtUtc""
ON desktop_managed_businesses (""HeartbeatAtUtc"");", true);
        }
    }
}
