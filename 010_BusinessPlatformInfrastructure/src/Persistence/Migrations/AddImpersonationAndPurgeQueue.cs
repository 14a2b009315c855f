using Microsoft.EntityFrameworkCore.Migrations;
namespace BusinessPlatform.Infrastructure.Persistence.Migrations;
public partial class AddImpersonationAndPurgeQueue : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Reverts this migration's Up; dropping the table discards every recorded impersonation
        // session, which cannot be recovered.
        migrationBuilder.DropTable(name: "impersonation_sessions");
        // Removes retry scheduling data; any pending next-attempt times in outbox_messages are
        // lost.
        migrationBuilder.DropColumn(
            name: "NextAttemptAtUtc",
            table: "outbox_messages");
    }
}
