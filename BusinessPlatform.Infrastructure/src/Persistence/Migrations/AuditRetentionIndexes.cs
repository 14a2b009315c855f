/*
 * EF Core migration that adds an index on the timestamp column of two log tables and removes both
 * on rollback. Up builds the activity_logs index through the migration builder and the
 * aegis."AuditLogs" index through raw PostgreSQL, and Down drops them in the reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261003203723_AuditRetentionIndexes")]
public partial class AuditRetentionIndexes : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateIndex(
            name: "IX_activity_logs_OccurredAtUtc",
            table: "activity_logs",
            column: "OccurredAtUtc");

        // aegis.AuditLogs may not exist yet on a fresh database,
        // so guard the index with an existence check.
        migrationBuilder.Sql(
            """
            DO $$ BEGIN
              IF to_regclass('aegis."AuditLogs"') IS NOT NULL THEN
                CREATE INDEX IF NOT EXISTS "IX_AuditLogs_CreatedAt" ON aegis."AuditLogs" ("CreatedAt");
              END IF;
            END $$;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // IF EXISTS matters because Up skips this index when aegis."AuditLogs" was missing, so
        // rollback must not fail when the index was never created.
        migrationBuilder.Sql(
            """DROP INDEX IF EXISTS aegis."IX_AuditLogs_CreatedAt";""");

        // This runs last so the drops mirror the creation order in Up.
        migrationBuilder.DropIndex(
            name: "IX_activity_logs_OccurredAtUtc",
            table: "activity_logs");
    }
}
