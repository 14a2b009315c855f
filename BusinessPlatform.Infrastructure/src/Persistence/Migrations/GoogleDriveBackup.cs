/*
 * Rolls back a schema migration by removing the google_drive_links table when Entity Framework
 * Core reverts the database past this step.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class GoogleDriveBackup : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Every row goes with the table, so this rollback keeps none of the stored data.
            migrationBuilder.DropTable(
                name: "google_drive_links");
        }
    }
}
