using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddDesktopEdition : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // A null schema drops each table from the default schema.
            migrationBuilder.DropTable("desktop_activations", (string)null);
            migrationBuilder.DropTable("desktop_managed_businesses", (string)null);
            migrationBuilder.DropTable("desktop_sync_receipts", (string)null);
            // desktop_licenses goes last because the other three tables depend on it; dropping it
            // first would fail on their references.
            migrationBuilder.DropTable("desktop_licenses", (string)null);
        }
    }
}
