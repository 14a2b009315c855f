using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260609170937_ProductPricingAndUnits")]
    public partial class ProductPricingAndUnits : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No foreign key is created for this column here, so the database does not stop it
            // from pointing at a missing or deleted price list.
            migrationBuilder.AddColumn<Guid>(
                name: "DefaultPriceListId",
                table: "parties",
                type: "uuid",
                nullable: true);

            // Rows are soft-deleted through IsDeleted and DeletedAtUtc rather than removed. This
            // table must exist before price_list_items, whose foreign key references it.
            migrationBuilder.CreateTable(
                name: "price_lists",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_price_lists", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "product_units",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    ConversionToBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsBaseUnit = table.Column<bool>(type: "boolean", nullable: false),
                    IsPurchaseDefault = table.Column<bool>(type: "boolean", nullable: false),
                    IsSaleDefault = table.Column<bool>(type: "boolean", nullable: false),
                    UnitId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_product_units", x => x.Id);
                    // Restrict means a product cannot be deleted while any unit rows still
                    // reference it. ConversionToBase is numeric(18,6), so it allows at most 12
                    // integer digits, and its smallest step is 0.000001.
                    table.ForeignKey(
                        name: "FK_product_units_products_ProductId",
                        column: x => x.ProductId,
                        principalTable: "products",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "price_list_items",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PriceListId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Price = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    UnitId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_price_list_items", x => x.Id);
                    // Hard-deleting a price list also deletes its items; a soft delete through
                    // IsDeleted leaves them in place. ProductId and UnitId get no foreign key
                    // here.
                    table.ForeignKey(
                        name: "FK_price_list_items_price_lists_PriceListId",
                        column: x => x.PriceListId,
                        principalTable: "price_lists",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // VariantId is nullable, and PostgreSQL treats nulls as distinct in unique indexes.
            // Two items with the same business, list, product and unit and a null variant are
            // therefore both accepted. The name ends in "~" because it was cut to fit PostgreSQL's
            // 63-byte identifier limit.
            migrationBuilder.CreateIndex(
                name: "IX_price_list_items_BusinessId_PriceListId_ProductId_VariantId~",
                table: "price_list_items",
                columns: new[] { "BusinessId", "PriceListId", "ProductId", "VariantId", "UnitId" },
                unique: true);

            // The composite index starts with BusinessId, so it cannot serve lookups by
            // PriceListId alone, such as the cascade delete.
            migrationBuilder.CreateIndex(
                name: "IX_price_list_items_PriceListId",
                table: "price_list_items",
                column: "PriceListId");

            // Only rows that are not soft-deleted count toward uniqueness, so a deleted list's
            // name can be reused within the same business.
            migrationBuilder.CreateIndex(
                name: "IX_price_lists_BusinessId_Name",
                table: "price_lists",
                columns: new[] { "BusinessId", "Name" },
                unique: true,
                filter: "\"IsDeleted\" = false");

            // Each unit may appear at most once per product within a business.
            migrationBuilder.CreateIndex(
                name: "IX_product_units_BusinessId_ProductId_UnitId",
                table: "product_units",
                columns: new[] { "BusinessId", "ProductId", "UnitId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_product_units_ProductId",
                table: "product_units",
                column: "ProductId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Items are dropped first because their foreign key references price_lists.
            migrationBuilder.DropTable(
                name: "price_list_items");

            migrationBuilder.DropTable(
                name: "product_units");

            migrationBuilder.DropTable(
                name: "price_lists");

            migrationBuilder.DropColumn(
                name: "DefaultPriceListId",
                table: "parties");
        }
    }
}
