using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261119093000_DesktopLinkBackups")]
    public partial class DesktopLinkBackups : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every row stores its whole Snapshot as non-null bytea, so the table grows by one
            // full copy per backup. No column has a foreign key.
            migrationBuilder.CreateTable(
                name: "desktop_link_backups",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    LicenseId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReplacedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    TakenAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Snapshot = table.Column<byte[]>(type: "bytea", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_desktop_link_backups", x => x.Id);
                });

            // Not unique, so a business can keep any number of backups.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_link_backups_BusinessId",
                table: "desktop_link_backups",
                column: "BusinessId");

            // Spans all businesses, which suits age-based queries such as finding backups taken
            // before a cutoff.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_link_backups_TakenAtUtc",
                table: "desktop_link_backups",
                column: "TakenAtUtc");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "desktop_link_backups");
        }
    }
}
