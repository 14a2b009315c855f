using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Bảo hành: bảng warranty_records và 2 cột điều khoản `WarrantyDuration` + `WarrantyUnit` trên products.
    /// </summary>
    public partial class AddWarranty : Migration
    {
        /// <summary>
        /// Reverts the warranty schema; dropping these objects permanently deletes every warranty
        /// record and each product's warranty terms, so back up data before rolling back.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Table is dropped first, ahead of the product columns.
            migrationBuilder.DropTable(
                name: "warranty_records");

            migrationBuilder.DropColumn(
                name: "WarrantyDuration",
                table: "products");

            migrationBuilder.DropColumn(
                name: "WarrantyUnit",
                table: "products");
        }
    }
}
