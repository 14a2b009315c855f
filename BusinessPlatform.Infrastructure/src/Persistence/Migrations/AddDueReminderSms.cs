/*
 * Adds the PostgreSQL schema for due-balance reminders: one rules table holding a business's
 * reminder settings and its latest run outcome, and one table holding per-party sending state. Up
 * creates both tables, each keyed only by Id, then adds three indexes that enforce uniqueness and
 * speed lookups. Down drops both tables, which also removes their indexes. No foreign keys are
 * declared, so the tables do not depend on each other or on any other table.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class AddDueReminderSms : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // MinDue is numeric(18,4), so a value such as 1234.5678 keeps four decimal places.
            // Body may be null and holds up to 480 characters, and Language holds up to 4.
            // LastRunOn is null until a run date is written, while LastRunSent and LastRunCredits
            // are non-null integers.
            migrationBuilder.CreateTable(
                name: "due_reminder_rules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Enabled = table.Column<bool>(type: "boolean", nullable: false),
                    EveryDays = table.Column<int>(type: "integer", nullable: false),
                    MinDue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    MaxSends = table.Column<int>(type: "integer", nullable: false),
                    SendHour = table.Column<int>(type: "integer", nullable: false),
                    Language = table.Column<string>(type: "character varying(4)", maxLength: 4, nullable: false),
                    Body = table.Column<string>(type: "character varying(480)", maxLength: 480, nullable: true),
                    LastRunOn = table.Column<DateOnly>(type: "date", nullable: true),
                    LastRunSent = table.Column<int>(type: "integer", nullable: false),
                    LastRunCredits = table.Column<int>(type: "integer", nullable: false),
                    LastRunError = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key. The rule that each business has a single row comes from
                    // the unique index created below.
                    table.PrimaryKey("PK_due_reminder_rules", x => x.Id);
                });

            // SendCount, LastSentOn and LastBalance are all non-null, so every state row must be
            // inserted with a send date and a balance already set.
            migrationBuilder.CreateTable(
                name: "party_reminder_states",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    SendCount = table.Column<int>(type: "integer", nullable: false),
                    LastSentOn = table.Column<DateOnly>(type: "date", nullable: false),
                    LastBalance = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // PartyId is a plain uuid column with no foreign key behind it.
                    table.PrimaryKey("PK_party_reminder_states", x => x.Id);
                });

            // Because this index is unique, a second rules row for the same BusinessId is rejected
            // by the database.
            migrationBuilder.CreateIndex(
                name: "IX_due_reminder_rules_BusinessId",
                table: "due_reminder_rules",
                column: "BusinessId",
                unique: true);

            // The filter is raw SQL. Enabled is quoted because PostgreSQL folds unquoted
            // identifiers to lowercase. Only rows where Enabled is true are indexed, keyed by
            // LastRunOn.
            migrationBuilder.CreateIndex(
                name: "ix_due_reminder_rules_enabled",
                table: "due_reminder_rules",
                column: "LastRunOn",
                filter: "\"Enabled\"");

            // Each party has at most one state row per business. Since BusinessId is the leading
            // column, the index also serves lookups by BusinessId alone.
            migrationBuilder.CreateIndex(
                name: "IX_party_reminder_states_BusinessId_PartyId",
                table: "party_reminder_states",
                columns: new[] { "BusinessId", "PartyId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // With no foreign keys between the two tables, the order of these drops does not
            // matter.
            migrationBuilder.DropTable(
                name: "due_reminder_rules");

            migrationBuilder.DropTable(
                name: "party_reminder_states");
        }
    }
}
