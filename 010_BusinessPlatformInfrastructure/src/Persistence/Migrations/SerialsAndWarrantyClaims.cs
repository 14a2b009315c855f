using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class SerialsAndWarrantyClaims : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping warranty_claims first discards all stored claim rows; this rollback does
            // not keep that data.
            migrationBuilder.DropTable(
                name: "warranty_claims");

            // The unique index on Serial2 is dropped before the Serial2 column so it no longer
            // refers to a column that is about to go.
            migrationBuilder.DropIndex(
                name: "ux_product_serials_serial2",
                table: "product_serials");

            migrationBuilder.DropColumn(
                name: "Serial2Label",
                table: "products");

            migrationBuilder.DropColumn(
                name: "SerialLabel",
                table: "products");

            migrationBuilder.DropColumn(
                name: "Serial2",
                table: "product_serials");

            migrationBuilder.DropColumn(
                name: "UnitCost",
                table: "product_serials");
        }
    }
}
