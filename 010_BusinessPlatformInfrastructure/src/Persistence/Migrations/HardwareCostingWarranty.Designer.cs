using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class HardwareCostingWarranty : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "hardware_stock_movements");

            migrationBuilder.DropTable(
                name: "hardware_warranty_claims");

            migrationBuilder.DropTable(
                name: "hardware_warranties");

            migrationBuilder.DropCheckConstraint(
                name: "ck_hardware_products_cost",
                table: "hardware_products");

            migrationBuilder.DropIndex(
                name: "IX_hardware_orders_Status_DeliveredAtUtc",
                table: "hardware_orders");

            migrationBuilder.DropColumn(
                name: "CostPrice",
                table: "hardware_products");

            migrationBuilder.DropColumn(
                name: "WarrantyMonths",
                table: "hardware_products");

            migrationBuilder.DropColumn(
                name: "CostComplete",
                table: "hardware_orders");

            migrationBuilder.DropColumn(
                name: "CostTotal",
                table: "hardware_orders");

            migrationBuilder.DropColumn(
                name: "SerialsJson",
                table: "hardware_orders");

            migrationBuilder.DropColumn(
                name: "ShippingCost",
                table: "hardware_orders");

            migrationBuilder.DropColumn(
                name: "CostTotal",
                table: "hardware_order_lines");
        }
    }
}
