using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class AddDueReminderSms : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down only reverses this migration; dropping this table deletes its stored reminder
            // rules, and rolling back does not restore that data.
            migrationBuilder.DropTable(
                name: "due_reminder_rules");

            // Per-party reminder state is dropped as well, so reapplying the migration starts
            // every party from empty state.
            migrationBuilder.DropTable(
                name: "party_reminder_states");
        }
    }
}
