/*
 * Adds a nullable NextAttemptAtUtc timestamp column to outbox_messages and creates the
 * impersonation_sessions table, with a unique index on Jti and plain indexes on StartedAtUtc and
 * TargetUserId. Up applies these changes. Down reverses them by dropping the table first and then
 * the column. Column types are written as PostgreSQL types (uuid, timestamp with time zone,
 * character varying).
 */
using Microsoft.EntityFrameworkCore.Migrations;
namespace BusinessPlatform.Infrastructure.Persistence.Migrations;
public partial class AddImpersonationAndPurgeQueue : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The column is nullable, so adding it to an existing outbox_messages table needs no
        // default value, and rows already present simply hold NULL.
        migrationBuilder.AddColumn<DateTimeOffset>(
            name: "NextAttemptAtUtc",
            table: "outbox_messages",
            type: "timestamp with time zone",
            nullable: true);

        // String columns with a maxLength become character varying(n), so the database rejects
        // longer values on insert. The constraints declare only a primary key and no foreign keys,
        // so user and business ids are stored as plain values.
        migrationBuilder.CreateTable(
            name: "impersonation_sessions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                ActorUserId = table.Column<Guid>(type: "uuid", nullable: false),
                ActorName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                ActorEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                TargetUserId = table.Column<Guid>(type: "uuid", nullable: false),
                TargetName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                TargetEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: true),
                BusinessName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                Reason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                Scope = table.Column<int>(type: "integer", nullable: false),
                Jti = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                StartedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ExpiresAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                TokenExpiresAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                RenewCount = table.Column<int>(type: "integer", nullable: false),
                WriteCount = table.Column<int>(type: "integer", nullable: false),
                EndedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                EndedReason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                IpAddress = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                UserAgent = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_impersonation_sessions", x => x.Id);
            });

        // The index is unique and Jti is non-nullable, so every row takes part: a second session
        // with an existing Jti fails on insert.
        migrationBuilder.CreateIndex(
            name: "IX_impersonation_sessions_Jti",
            table: "impersonation_sessions",
            column: "Jti",
            unique: true);

        // This index is non-unique, so any number of sessions may share a start time.
        migrationBuilder.CreateIndex(
            name: "IX_impersonation_sessions_StartedAtUtc",
            table: "impersonation_sessions",
            column: "StartedAtUtc");

        // This index is non-unique, since one target user can have many sessions.
        migrationBuilder.CreateIndex(
            name: "IX_impersonation_sessions_TargetUserId",
            table: "impersonation_sessions",
            column: "TargetUserId");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its three indexes, so no separate DropIndex calls are
        // needed.
        migrationBuilder.DropTable(name: "impersonation_sessions");
        // Any stored NextAttemptAtUtc values are lost, so running Down and then Up again leaves
        // the column empty.
        migrationBuilder.DropColumn(
            name: "NextAttemptAtUtc",
            table: "outbox_messages");
    }
}
