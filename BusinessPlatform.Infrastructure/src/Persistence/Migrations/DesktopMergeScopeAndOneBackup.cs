/*
 * Widens uniqueness of desktop sync receipts on PostgreSQL from command and part to business,
 * command and part, and Down restores the narrower index. Each statement passes true to run
 * outside the migration transaction, because concurrent index builds and drops can't run inside
 * one.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261120205413_DesktopMergeScopeAndOneBackup")]
    public partial class DesktopMergeScopeAndOneBackup : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Clears any index already under this name so the create below doesn't fail on it.
            migrationBuilder.Sql("""
                DROP INDEX CONCURRENTLY IF EXISTS "IX_desktop_sync_receipts_BusinessId_CommandId_Part";
                """, true);

            migrationBuilder.Sql("""
                CREATE UNIQUE INDEX CONCURRENTLY "IX_desktop_sync_receipts_BusinessId_CommandId_Part"
                ON desktop_sync_receipts ("BusinessId", "CommandId", "Part");
                """, true);

            // Dropped only after the new index exists, so uniqueness is enforced throughout.
            migrationBuilder.Sql("""
                DROP INDEX CONCURRENTLY IF EXISTS "IX_desktop_sync_receipts_CommandId_Part";
                """, true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Fails if receipts of different businesses share a command and part.
            migrationBuilder.Sql("""
                CREATE UNIQUE INDEX CONCURRENTLY IF NOT EXISTS "IX_desktop_sync_receipts_CommandId_Part"
                ON desktop_sync_receipts ("CommandId", "Part");
                """, true);

            migrationBuilder.Sql("""
                DROP INDEX CONCURRENTLY IF EXISTS "IX_desktop_sync_receipts_BusinessId_CommandId_Part";
                """, true);
        }
    }
}
