/*
 * Adds two PostgreSQL tables through EF Core: account_profiles, which holds per-user contact
 * details, preferences and audit columns, and email_verification_tokens, which holds token hashes
 * with expiry and consumption times. Up creates both tables and then four indexes on them, and
 * Down drops the tables again. Both tables carry a UserId column, but this migration declares no
 * foreign key on it, so nothing links the two tables or checks UserId against another table.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260825093000_AddEmailVerificationAndAccounts")]
    public partial class AddEmailVerificationAndAccounts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Only Id, UserId, Email, MarketingOptIn and the Created pair are required. Everything
            // else may be null. Update audit fields stay null until a row is first changed.
            migrationBuilder.CreateTable(
                name: "account_profiles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    FullName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Phone = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    EmailVerifiedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PreferredLocale = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    MarketingOptIn = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // Id is a non-null uuid with no default value in this migration, so whoever
                    // inserts a row must supply it.
                    table.PrimaryKey("PK_account_profiles", x => x.Id);
                });

            // TokenHash holds at most 128 characters, and ExpiresAtUtc is required. ConsumedAtUtc
            // is nullable, so a row can exist with no consumption time.
            migrationBuilder.CreateTable(
                name: "email_verification_tokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    TokenHash = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    ExpiresAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ConsumedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // As with account_profiles, no default is given for Id.
                    table.PrimaryKey("PK_email_verification_tokens", x => x.Id);
                });

            // This index is not unique, so several profiles may share the same email address.
            migrationBuilder.CreateIndex(
                name: "IX_account_profiles_Email",
                table: "account_profiles",
                column: "Email");

            // This index is unique, so a second profile row for the same UserId is rejected on
            // insert or update.
            migrationBuilder.CreateIndex(
                name: "IX_account_profiles_UserId",
                table: "account_profiles",
                column: "UserId",
                unique: true);

            // This index is unique, so inserting a duplicate hash fails, and a lookup by hash
            // matches at most one token.
            migrationBuilder.CreateIndex(
                name: "IX_email_verification_tokens_TokenHash",
                table: "email_verification_tokens",
                column: "TokenHash",
                unique: true);

            // This index is not unique, so one user can hold any number of token rows.
            migrationBuilder.CreateIndex(
                name: "IX_email_verification_tokens_UserId",
                table: "email_verification_tokens",
                column: "UserId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // In PostgreSQL, dropping a table also drops its indexes, so no DropIndex calls are
            // needed. All rows in the table are lost.
            migrationBuilder.DropTable(
                name: "account_profiles");

            // No foreign key ties the two tables, so either can be dropped first.
            migrationBuilder.DropTable(
                name: "email_verification_tokens");
        }
    }
}
