using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class ColdStorage : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "storage_lots");

            migrationBuilder.DropTable(
                name: "storage_releases");

            // The index covers StorageLotId, so it is dropped before the column it depends on.
            migrationBuilder.DropIndex(
                name: "IX_consignment_advances_BusinessId_StorageLotId",
                table: "consignment_advances");

            // Dropping the column discards every advance's lot link, and reapplying the migration
            // does not restore those values.
            migrationBuilder.DropColumn(
                name: "StorageLotId",
                table: "consignment_advances");
        }
    }
}
