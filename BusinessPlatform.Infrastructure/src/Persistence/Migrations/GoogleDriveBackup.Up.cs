using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261121084048_GoogleDriveBackup")]
    public partial class GoogleDriveBackup : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // NextAttemptAtUtc is non-null, so every link needs a time set when it is inserted.
            // PostgreSQL rejects text longer than the column, so LastError over 1000 characters or
            // a protected token over 4000 makes the insert or update fail.
            migrationBuilder.CreateTable(
                name: "google_drive_links",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    AccountEmail = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    FolderId = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    RefreshTokenProtected = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: false),
                    ConnectedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastBackupAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastBackupBytes = table.Column<long>(type: "bigint", nullable: true),
                    LastBackupVersion = table.Column<long>(type: "bigint", nullable: true),
                    NextAttemptAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    RunRequested = table.Column<bool>(type: "boolean", nullable: false),
                    FailedAttempts = table.Column<int>(type: "integer", nullable: false),
                    LastError = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    LastErrorAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_google_drive_links", x => x.Id);
                });

            // Unique, so each business has at most one link. A second insert for the same business
            // fails and the existing row has to be updated instead.
            migrationBuilder.CreateIndex(
                name: "IX_google_drive_links_BusinessId",
                table: "google_drive_links",
                column: "BusinessId",
                unique: true);

            // Supports range queries for links whose NextAttemptAtUtc has already passed, across
            // all businesses.
            migrationBuilder.CreateIndex(
                name: "IX_google_drive_links_NextAttemptAtUtc",
                table: "google_drive_links",
                column: "NextAttemptAtUtc");
        }
    }
}
