/*
 * Applies a schema change to a PostgreSQL database through Entity Framework Core migrations. Up
 * adds nullable columns to two existing tables, then creates three new tables and their indexes;
 * Down reverses those steps. The DbContext attribute binds the migration to AppDbContext. The
 * Migration attribute gives the identifier that the migrations history uses to record whether it
 * has run. Up creates each table before the indexes that reference it, and Down drops the new
 * tables before removing the added columns.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260910093000_OpsErrorLogsIpBansSignupLeads")]
    public partial class OpsErrorLogsIpBansSignupLeads : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every added column is nullable, so existing rows take NULL and the ALTER needs no
            // default value. Making any of them non-nullable later would need a default or a
            // backfill.
            migrationBuilder.AddColumn<string>(
                name: "PageTags",
                table: "tutorial_videos",
                type: "character varying(400)",
                maxLength: 400,
                nullable: true);

            // City, Country and Region share sizes with matching columns in the new tables below:
            // Country is capped at 8 characters here as in error_logs and signup_leads, and City
            // at 100 as in signup_leads.
            migrationBuilder.AddColumn<string>(
                name: "City",
                table: "marketing_identities",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Country",
                table: "marketing_identities",
                type: "character varying(8)",
                maxLength: 8,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "Region",
                table: "marketing_identities",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);

            // Id has no server-side default, so its value comes from the inserting code; EF Core
            // generates Guid keys on the client. Occurrences and Level are non-nullable with no
            // default, so every insert has to set them.
            migrationBuilder.CreateTable(
                name: "error_logs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OccurredAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Level = table.Column<int>(type: "integer", nullable: false),
                    Source = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    Category = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Event = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    Message = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: false),
                    Detail = table.Column<string>(type: "text", maxLength: 256, nullable: true),
                    Fingerprint = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Method = table.Column<string>(type: "character varying(10)", maxLength: 10, nullable: true),
                    Path = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    StatusCode = table.Column<int>(type: "integer", nullable: true),
                    TraceId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: true),
                    IpAddress = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Country = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: true),
                    UserAgent = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    AppVersion = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    Occurrences = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_error_logs", x => x.Id);
                });

            // Cidr is stored as plain character varying rather than a PostgreSQL network type, so
            // the database treats each ban as a string and nothing in this schema matches an
            // address against a range. ExpiresAtUtc is nullable, so a row may carry no expiry.
            migrationBuilder.CreateTable(
                name: "ip_bans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Cidr = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    Reason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ExpiresAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ip_bans", x => x.Id);
                });

            // At the column level, signup_leads lets both Phone and Email be NULL; the two partial
            // unique indexes further down decide which of them identifies a lead. Kind and Locale
            // are non-nullable with no default, so inserts must provide them.
            migrationBuilder.CreateTable(
                name: "signup_leads",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Phone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    Email = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    FullName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    IpAddress = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Country = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: true),
                    City = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    UserAgent = table.Column<string>(type: "character varying(400)", maxLength: 400, nullable: true),
                    Kind = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    Locale = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false),
                    Source = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Medium = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Campaign = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    ReferralCode = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    LandingPage = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Visits = table.Column<int>(type: "integer", nullable: false),
                    FirstSeenAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastSeenAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    RegisteredUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    RegisteredAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ContactCount = table.Column<int>(type: "integer", nullable: false),
                    LastContactedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastChannel = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    LastMessage = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    Note = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_signup_leads", x => x.Id);
                });

            // The composite index leads with Fingerprint, so it serves queries that filter on one
            // fingerprint and then range or sort by time. Queries on time alone cannot seek on it.
            migrationBuilder.CreateIndex(
                name: "IX_error_logs_Fingerprint_OccurredAtUtc",
                table: "error_logs",
                columns: new[] { "Fingerprint", "OccurredAtUtc" });

            // Serves time-range scans across all fingerprints, which the composite index cannot do
            // efficiently because OccurredAtUtc is only its second column.
            migrationBuilder.CreateIndex(
                name: "IX_error_logs_OccurredAtUtc",
                table: "error_logs",
                column: "OccurredAtUtc");

            // Unique on the Cidr text, so inserting a second ban with the same string fails with a
            // unique violation. Because the comparison is textual, two different spellings of one
            // range count as distinct values.
            migrationBuilder.CreateIndex(
                name: "IX_ip_bans_Cidr",
                table: "ip_bans",
                column: "Cidr",
                unique: true);

            // The filter is raw SQL, so the column names are double-quoted to match the
            // case-sensitive identifiers EF Core creates in PostgreSQL. Email is unique only among
            // leads with no phone. Two leads with the same email and phones 111 and 222 are both
            // accepted, while a second phone-less lead with that email is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_signup_leads_Email",
                table: "signup_leads",
                column: "Email",
                unique: true,
                filter: "\"Phone\" IS NULL AND \"Email\" IS NOT NULL");

            // Wherever Phone is set it must be unique, so a phone number maps to at most one lead,
            // while any number of leads without a phone can coexist. Together with the Email
            // index, a lead with a phone is identified by that phone, and a lead without one by
            // its email.
            migrationBuilder.CreateIndex(
                name: "IX_signup_leads_Phone",
                table: "signup_leads",
                column: "Phone",
                unique: true,
                filter: "\"Phone\" IS NOT NULL");

            // A plain, non-unique index that speeds lookups from a registered user back to leads.
            // This migration declares no foreign key for RegisteredUserId, so the database does
            // not check it against a users table here.
            migrationBuilder.CreateIndex(
                name: "IX_signup_leads_RegisteredUserId",
                table: "signup_leads",
                column: "RegisteredUserId");

            // Status comes first, so a query that filters on one status and orders or ranges by
            // LastSeenAtUtc can read the index in order. A query on LastSeenAtUtc alone cannot
            // seek on it.
            migrationBuilder.CreateIndex(
                name: "IX_signup_leads_Status_LastSeenAtUtc",
                table: "signup_leads",
                columns: new[] { "Status", "LastSeenAtUtc" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table deletes its rows and its indexes, so rolling back loses all stored
            // error logs, bans and leads, and Down needs no DropIndex calls. No foreign keys link
            // these three tables in this migration, so their drop order among themselves does not
            // matter.
            migrationBuilder.DropTable(
                name: "error_logs");

            migrationBuilder.DropTable(
                name: "ip_bans");

            migrationBuilder.DropTable(
                name: "signup_leads");

            // Dropping these columns discards their data. Running Up again re-adds them as NULL
            // rather than restoring the earlier values.
            migrationBuilder.DropColumn(
                name: "PageTags",
                table: "tutorial_videos");

            migrationBuilder.DropColumn(
                name: "City",
                table: "marketing_identities");

            migrationBuilder.DropColumn(
                name: "Country",
                table: "marketing_identities");

            migrationBuilder.DropColumn(
                name: "Region",
                table: "marketing_identities");
        }
    }
}
