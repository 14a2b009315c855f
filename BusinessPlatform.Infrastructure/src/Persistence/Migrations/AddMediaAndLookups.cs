/*
 * Rolls back this schema migration for AppDbContext by dropping the lookups and media_assets
 * tables, in that order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using BusinessPlatform.Infrastructure.Persistence;
using System.Text.Json;
#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260609150901_AddMediaAndLookups")]
    public partial class AddMediaAndLookups : Migration
    {
        /// <summary>
        /// Runs when migrating below this migration; each drop also deletes all rows stored in that
        /// table.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "lookups");

            migrationBuilder.DropTable(
                name: "media_assets");
        }
    }
}
