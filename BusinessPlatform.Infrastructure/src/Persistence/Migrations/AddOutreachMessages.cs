/*
 * Adds the outreach_messages table to a PostgreSQL database through Entity Framework Core, with a
 * primary key on Id and two secondary indexes, and Down removes it again. Up creates the table
 * first because both indexes reference its columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddOutreachMessages : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Column types are PostgreSQL types such as uuid, character varying and timestamp with
            // time zone. The nullable columns are BatchId, BusinessId, NextAttemptAtUtc,
            // SentAtUtc, Error, UpdatedAtUtc and UpdatedByUserId, so an insert that leaves any
            // other column null is rejected by the database.
            migrationBuilder.CreateTable(
                name: "outreach_messages",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BatchId = table.Column<Guid>(type: "uuid", nullable: true),
                    RecipientUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ToEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    ToName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    TemplateKey = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Segment = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Subject = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Note = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    NextAttemptAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    SentAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Error = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    SentByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // The explicit constraint name lets later migrations refer to this key by
                    // name.
                    table.PrimaryKey("PK_outreach_messages", x => x.Id);
                });

            // The filter keeps only rows whose Status is 0 or 1 in this index, so it stays small
            // as rows move to other status values. Id is the second key, so matching rows come
            // back ordered by Id within each status.
            migrationBuilder.CreateIndex(
                name: "ix_outreach_messages_pending",
                table: "outreach_messages",
                columns: new[] { "Status", "Id" },
                filter: "\"Status\" IN (0, 1)");

            // The descending flags pair with the column list, so only Id is reversed. Rows for one
            // recipient and template key are therefore read in descending Id order.
            migrationBuilder.CreateIndex(
                name: "IX_outreach_messages_RecipientUserId_TemplateKey_Id",
                table: "outreach_messages",
                columns: new[] { "RecipientUserId", "TemplateKey", "Id" },
                descending: new[] { false, false, true });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes both indexes and every stored row, so a rollback
            // loses the data.
            migrationBuilder.DropTable(
                name: "outreach_messages");
        }
    }
}
