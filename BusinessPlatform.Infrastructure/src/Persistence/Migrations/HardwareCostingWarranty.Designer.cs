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
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<decimal>(
                name: "CostPrice",
                table: "hardware_products",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<int>(
                name: "WarrantyMonths",
                table: "hardware_products",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "CostComplete",
                table: "hardware_orders",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<decimal>(
                name: "CostTotal",
                table: "hardware_orders",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<string>(
                name: "SerialsJson",
                table: "hardware_orders",
                type: "text",
                maxLength: 256,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "ShippingCost",
                table: "hardware_orders",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "CostTotal",
                table: "hardware_order_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.CreateTable(
                name: "hardware_stock_movements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<string>(type: "character varying(16)", maxLength: 16, nullable: false),
                    Quantity = table.Column<int>(type: "integer", nullable: false),
                    UnitCost = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    StockAfter = table.Column<int>(type: "integer", nullable: false),
                    CostAfter = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    OrderId = table.Column<Guid>(type: "uuid", nullable: true),
                    Supplier = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_hardware_stock_movements", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "hardware_warranties",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OrderId = table.Column<Guid>(type: "uuid", nullable: false),
                    OrderNumber = table.Column<long>(type: "bigint", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    SerialNumber = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    CustomerPhone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Months = table.Column<int>(type: "integer", nullable: false),
                    StartsOn = table.Column<DateOnly>(type: "date", nullable: false),
                    EndsOn = table.Column<DateOnly>(type: "date", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_hardware_warranties", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "hardware_warranty_claims",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    WarrantyId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Problem = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: false),
                    Resolution = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    RepairCost = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ResolvedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_hardware_warranty_claims", x => x.Id);
                    table.ForeignKey(
                        name: "FK_hardware_warranty_claims_hardware_warranties_WarrantyId",
                        column: x => x.WarrantyId,
                        principalTable: "hardware_warranties",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.AddCheckConstraint(
                name: "ck_hardware_products_cost",
                table: "hardware_products",
                sql: "\"CostPrice\" >= 0");

            migrationBuilder.CreateIndex(
                name: "IX_hardware_orders_Status_DeliveredAtUtc",
                table: "hardware_orders",
                columns: new[] { "Status", "DeliveredAtUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_hardware_stock_movements_OrderId",
                table: "hardware_stock_movements",
                column: "OrderId",
                filter: "\"OrderId\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_hardware_stock_movements_ProductId_CreatedAtUtc",
                table: "hardware_stock_movements",
                columns: new[] { "ProductId", "CreatedAtUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_hardware_warranties_CustomerPhone",
                table: "hardware_warranties",
                column: "CustomerPhone");

            migrationBuilder.CreateIndex(
                name: "IX_hardware_warranties_OrderId",
                table: "hardware_warranties",
                column: "OrderId");

            migrationBuilder.CreateIndex(
                name: "IX_hardware_warranty_claims_WarrantyId",
                table: "hardware_warranty_claims",
                column: "WarrantyId",
                unique: true,
                filter: "\"Status\" IN (0, 1)");
        }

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
