/*
 * Rolls back the AddMarketingConversionTracking migration by dropping the conversion_events table
 * and then the marketing_identities table.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    using Microsoft.EntityFrameworkCore;

    /// <inheritdoc />
    public partial class AddMarketingConversionTracking : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // DropTable deletes the whole table with every row in it, so rolling back loses the
            // stored data.
            migrationBuilder.DropTable(
                name: "conversion_events");

            migrationBuilder.DropTable(
                name: "marketing_identities");
        }
    }
}
