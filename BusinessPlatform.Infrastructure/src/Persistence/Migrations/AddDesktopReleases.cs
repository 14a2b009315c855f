/*
 * Defines the PostgreSQL schema change that adds a table of desktop release records, each with a
 * version, file metadata, localized notes, publish state, a download counter and audit columns. Up
 * creates the table and then two composite indexes on it, since each index needs the table to
 * exist first. Down reverses the change by dropping the table.
 */
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260929130049_AddDesktopReleases")]
    public partial class AddDesktopReleases : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SizeBytes, Downloads, IsPublished and CreatedAtUtc are non-nullable, so every
            // inserted row must carry values for them, while file fields, notes, PublishedAtUtc
            // and the Updated audit pair may stay null.
            migrationBuilder.CreateTable(
                name: "desktop_releases",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Version = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Flavor = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Channel = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    FileKey = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    FileName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    SizeBytes = table.Column<long>(type: "bigint", nullable: false),
                    Sha512 = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    NotesEn = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    NotesBn = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: true),
                    IsPublished = table.Column<bool>(type: "boolean", nullable: false),
                    PublishedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Downloads = table.Column<int>(type: "integer", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // No database default is declared for Id, so each insert has to supply the
                    // uuid itself.
                    table.PrimaryKey("PK_desktop_releases", x => x.Id);
                });

            // This non-unique index is ordered with Flavor and Channel first, so it can serve
            // queries that fix those two plus IsPublished and then sort or filter on
            // PublishedAtUtc.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_releases_Flavor_Channel_IsPublished_PublishedAtUtc",
                table: "desktop_releases",
                columns: new[] { "Flavor", "Channel", "IsPublished", "PublishedAtUtc" });

            // Uniqueness is per triple: a second row with ("a", "b", "1.0") is rejected, while
            // ("a", "c", "1.0") is accepted.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_releases_Flavor_Channel_Version",
                table: "desktop_releases",
                columns: new[] { "Flavor", "Channel", "Version" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops both indexes and deletes every stored release row.
            migrationBuilder.DropTable(
                name: "desktop_releases");
        }
    }
}
