using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class AddTrackingDeliveriesAttribution : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "conversion_deliveries");

            migrationBuilder.DropTable(
                name: "marketing_attributions");

            migrationBuilder.DropColumn(
                name: "AttributionJson",
                table: "desktop_license_payments");
        }
    }
}
