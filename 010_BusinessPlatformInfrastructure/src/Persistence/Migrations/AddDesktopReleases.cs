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
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops desktop_releases outright, so every stored release row is lost;
            // nothing here copies the data elsewhere first.
            migrationBuilder.DropTable(
                name: "desktop_releases");
        }
    }
}
