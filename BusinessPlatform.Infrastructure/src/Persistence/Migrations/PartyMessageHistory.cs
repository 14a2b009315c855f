/*
 * Adds an optional attachment name to notification log rows and indexes their creation time; Down
 * undoes both steps in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261009181551_PartyMessageHistory")]
    public partial class PartyMessageHistory : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no value; values are capped at 200 characters.
            migrationBuilder.AddColumn<string>(
                name: "AttachmentName",
                table: "notification_logs",
                type: "character varying(200)",
                maxLength: 200,
                nullable: true);

            // Non-unique index on creation time, for queries that filter or sort log rows by when
            // they were written.
            migrationBuilder.CreateIndex(
                name: "ix_notification_logs_created",
                table: "notification_logs",
                column: "CreatedAtUtc");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "ix_notification_logs_created",
                table: "notification_logs");

            // Dropping the column discards any attachment names stored after Up ran.
            migrationBuilder.DropColumn(
                name: "AttachmentName",
                table: "notification_logs");
        }
    }
}
