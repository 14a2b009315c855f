/*
 * Makes three text columns accept null: SenderMsisdn on sms_topup_orders, and Segment and Note on
 * outreach_messages. Each Up call repeats the same type and length as the old definition, so
 * nullability is the only thing that changes and stored values are untouched. Down turns each
 * column back to NOT NULL and gives it an empty-string default, so a later insert that leaves the
 * column out gets empty text instead of null.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class OptionalOutreachNoteAndTopUpSender : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Top-up orders can now be saved without a sender number; the 20-character limit
            // stays.
            migrationBuilder.AlterColumn<string>(
                name: "SenderMsisdn",
                table: "sms_topup_orders",
                type: "character varying(20)",
                maxLength: 20,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "character varying(20)",
                oldMaxLength: 20);

            // Outreach messages may now have no segment; the 32-character limit stays.
            migrationBuilder.AlterColumn<string>(
                name: "Segment",
                table: "outreach_messages",
                type: "character varying(32)",
                maxLength: 32,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "character varying(32)",
                oldMaxLength: 32);

            // Outreach messages may now have no note; the 2000-character limit stays.
            migrationBuilder.AlterColumn<string>(
                name: "Note",
                table: "outreach_messages",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true,
                oldClrType: typeof(string),
                oldType: "character varying(2000)",
                oldMaxLength: 2000);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Back to required with an empty-string default; oldNullable: true records that the
            // column accepted null before this step.
            migrationBuilder.AlterColumn<string>(
                name: "SenderMsisdn",
                table: "sms_topup_orders",
                type: "character varying(20)",
                maxLength: 20,
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "character varying(20)",
                oldMaxLength: 20,
                oldNullable: true);

            // Segment becomes required again, with an empty-string default.
            migrationBuilder.AlterColumn<string>(
                name: "Segment",
                table: "outreach_messages",
                type: "character varying(32)",
                maxLength: 32,
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "character varying(32)",
                oldMaxLength: 32,
                oldNullable: true);

            // Note becomes required again, with an empty-string default, matching the two columns
            // above.
            migrationBuilder.AlterColumn<string>(
                name: "Note",
                table: "outreach_messages",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "character varying(2000)",
                oldMaxLength: 2000,
                oldNullable: true);
        }
    }
}
