/*
 * Builds two PostgreSQL tables, using uuid, timestamp with time zone and character varying
 * columns: one row per message for a business, and one row of rules per business with a flag,
 * optional start time and optional body for each of three kinds, Sale, Booking and Payment. Up
 * creates both tables before their indexes, because each index needs its table to exist. Down only
 * drops the tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InstantSms : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every column is required except NotificationLogId, Error (up to 300 characters),
            // UpdatedAtUtc and UpdatedByUserId, which may be null.
            migrationBuilder.CreateTable(
                name: "instant_sms_messages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Event = table.Column<int>(type: "integer", nullable: false),
                    DocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    NotificationLogId = table.Column<Guid>(type: "uuid", nullable: true),
                    Credits = table.Column<int>(type: "integer", nullable: false),
                    Error = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The key is Id alone, so it does not stop duplicate messages; the unique
                    // index on BusinessId, Event and DocumentId below does that.
                    table.PrimaryKey("PK_instant_sms_messages", x => x.Id);
                });

            // Sale, Booking and Payment each get three parallel columns: a required enabled flag,
            // a nullable since timestamp and a nullable body of up to 480 characters. Language is
            // required and holds at most 4 characters.
            migrationBuilder.CreateTable(
                name: "instant_sms_rules",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SaleEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    BookingEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    PaymentEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    SaleSinceUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    BookingSinceUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PaymentSinceUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    SaleBody = table.Column<string>(type: "character varying(480)", maxLength: 480, nullable: true),
                    BookingBody = table.Column<string>(type: "character varying(480)", maxLength: 480, nullable: true),
                    PaymentBody = table.Column<string>(type: "character varying(480)", maxLength: 480, nullable: true),
                    Language = table.Column<string>(type: "character varying(4)", maxLength: 4, nullable: false),
                    LastError = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    LastErrorAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Rows are keyed by Id, but the unique BusinessId index below still allows
                    // only one rules row per business.
                    table.PrimaryKey("PK_instant_sms_rules", x => x.Id);
                });

            // BusinessId comes first, so this non-unique index serves lookups within one business
            // that filter or sort by CreatedAtUtc.
            migrationBuilder.CreateIndex(
                name: "IX_instant_sms_messages_BusinessId_CreatedAtUtc",
                table: "instant_sms_messages",
                columns: new[] { "BusinessId", "CreatedAtUtc" });

            // Because this index is unique, a second row with the same triple fails to insert. For
            // example, once business B has a row for event 1 on document D, another B, 1, D row is
            // rejected.
            migrationBuilder.CreateIndex(
                name: "IX_instant_sms_messages_BusinessId_Event_DocumentId",
                table: "instant_sms_messages",
                columns: new[] { "BusinessId", "Event", "DocumentId" },
                unique: true);

            // Uniqueness here means each business has at most one rules row.
            migrationBuilder.CreateIndex(
                name: "IX_instant_sms_rules_BusinessId",
                table: "instant_sms_rules",
                column: "BusinessId",
                unique: true);

            // This is a partial index. It holds only rows where at least one of the three flags is
            // true, so a row with all three false is left out. The column names are quoted because
            // PostgreSQL folds unquoted identifiers to lower case, and these columns are mixed
            // case.
            migrationBuilder.CreateIndex(
                name: "ix_instant_sms_rules_enabled",
                table: "instant_sms_rules",
                column: "BusinessId",
                filter: "\"SaleEnabled\" OR \"BookingEnabled\" OR \"PaymentEnabled\"");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its indexes, so Down needs no DropIndex calls.
            migrationBuilder.DropTable(
                name: "instant_sms_messages");

            // Neither table has a foreign key to the other, so the two drops can run in either
            // order.
            migrationBuilder.DropTable(
                name: "instant_sms_rules");
        }
    }
}
