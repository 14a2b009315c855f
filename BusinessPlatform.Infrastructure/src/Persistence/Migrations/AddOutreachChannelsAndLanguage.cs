/*
 * Adds outreach channel, language and phone columns to outreach_messages and sets the language of
 * existing rows. Up adds the three columns, then backfills Language from Status; Down drops them
 * again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261002194057_AddOutreachChannelsAndLanguage")]
    public partial class AddOutreachChannelsAndLanguage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with default 0, so every existing row gets Channel 0.
            migrationBuilder.AddColumn<int>(
                name: "Channel",
                table: "outreach_messages",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Every existing row starts as "bn"; the SQL below changes some of them to "en".
            migrationBuilder.AddColumn<string>(
                name: "Language",
                table: "outreach_messages",
                type: "character varying(2)",
                maxLength: 2,
                nullable: false,
                defaultValue: "bn");

            // Nullable with no default, so existing rows get null.
            migrationBuilder.AddColumn<string>(
                name: "ToPhone",
                table: "outreach_messages",
                type: "character varying(20)",
                maxLength: 20,
                nullable: true);

            // Runs after the column exists. Rows with Status 0 or 1 become 'en' and all others
            // stay 'bn'. The identifiers are double-quoted because they are mixed-case.
            migrationBuilder.Sql("UPDATE outreach_messages SET \"Language\" = 'en' WHERE \"Status\" IN (0, 1);");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards the stored values. Running Up again resets Language from Status.
            migrationBuilder.DropColumn(
                name: "Channel",
                table: "outreach_messages");

            migrationBuilder.DropColumn(
                name: "Language",
                table: "outreach_messages");

            migrationBuilder.DropColumn(
                name: "ToPhone",
                table: "outreach_messages");
        }
    }
}
