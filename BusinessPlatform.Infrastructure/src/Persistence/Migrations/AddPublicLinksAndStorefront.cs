/*
 * Adds schema for a public storefront. Up gives products a listing flag and businesses an optional
 * public slug, then creates an order header table and an order line table linked by a cascading
 * foreign key, plus indexes for per-business lookups. Both new tables carry BusinessId and audit
 * columns, and BusinessId leads every composite index they get. Down undoes the same changes,
 * removing dependent objects before the objects they depend on, so it can run against the schema
 * Up leaves behind.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260921093000_AddPublicLinksAndStorefront")]
    public partial class AddPublicLinksAndStorefront : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-null with a default of false, so every existing product row gets
            // false and stays unlisted until it is set explicitly.
            migrationBuilder.AddColumn<bool>(
                name: "ShowInStore",
                table: "products",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // The column is nullable, so existing businesses start without a slug. Its
            // 60-character limit must stay in step with the unique index created below.
            migrationBuilder.AddColumn<string>(
                name: "PublicSlug",
                table: "businesses",
                type: "character varying(60)",
                maxLength: 60,
                nullable: true);

            // The only constraint declared here is the primary key. The per-business uniqueness of
            // Number comes from an index created later in Up, so it only exists after Up runs to
            // completion.
            migrationBuilder.CreateTable(
                name: "storefront_orders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    Phone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    DeliveryAddress = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    SubTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    DeliveryCharge = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    DiscountAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CouponCode = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    CouponDiscount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Total = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    QuotationId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Id is a uuid with no default declared here, so each row needs an Id supplied
                    // on insert.
                    table.PrimaryKey("PK_storefront_orders", x => x.Id);
                });

            // This table is created after storefront_orders because its foreign key references
            // that table, and the principal table must exist first.
            migrationBuilder.CreateTable(
                name: "storefront_order_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    StorefrontOrderId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProductName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    VariantName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Qty = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    SecondaryQty = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    SecondaryRate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    LineTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_storefront_order_lines", x => x.Id);
                    // Cascade means deleting a storefront order also deletes all of its lines in
                    // the database. The lines cannot outlive their order.
                    table.ForeignKey(
                        name: "FK_storefront_order_lines_storefront_orders_StorefrontOrderId",
                        column: x => x.StorefrontOrderId,
                        principalTable: "storefront_orders",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This is a partial index over only the products whose ShowInStore is true and
            // IsDeleted is false. It depends on products already having an IsDeleted column.
            // Queries get help from it only when their conditions match that filter, for example
            // when listing a business's visible products by Name.
            migrationBuilder.CreateIndex(
                name: "IX_products_store_listing",
                table: "products",
                columns: new[] { "BusinessId", "ShowInStore", "Name" },
                filter: "\"ShowInStore\" = true AND \"IsDeleted\" = false");

            // The filter leaves rows with a null slug out of the index. Any number of businesses
            // can therefore have no slug, while two businesses can never share the same non-null
            // slug.
            migrationBuilder.CreateIndex(
                name: "IX_businesses_PublicSlug",
                table: "businesses",
                column: "PublicSlug",
                unique: true,
                filter: "\"PublicSlug\" IS NOT NULL");

            // BusinessId comes first so that queries scoped to one business can fetch an order's
            // lines through this index.
            migrationBuilder.CreateIndex(
                name: "IX_storefront_order_lines_BusinessId_StorefrontOrderId",
                table: "storefront_order_lines",
                columns: new[] { "BusinessId", "StorefrontOrderId" });

            // This single-column index on the foreign key serves lookups by order alone, such as
            // finding the lines to remove in a cascade delete.
            migrationBuilder.CreateIndex(
                name: "IX_storefront_order_lines_StorefrontOrderId",
                table: "storefront_order_lines",
                column: "StorefrontOrderId");

            // Order numbers are unique within a business but not across businesses. Two businesses
            // can each have an order with the same Number, but one business cannot have that
            // Number twice.
            migrationBuilder.CreateIndex(
                name: "IX_storefront_orders_BusinessId_Number",
                table: "storefront_orders",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // This supports finding a party's orders within one business.
            migrationBuilder.CreateIndex(
                name: "IX_storefront_orders_BusinessId_PartyId",
                table: "storefront_orders",
                columns: new[] { "BusinessId", "PartyId" });

            // The column order lets a query filter by business and status and then scan a Date
            // range. For example, it can find one business's orders with a given status within a
            // chosen month.
            migrationBuilder.CreateIndex(
                name: "IX_storefront_orders_BusinessId_Status_Date",
                table: "storefront_orders",
                columns: new[] { "BusinessId", "Status", "Date" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The lines are dropped first because their foreign key references storefront_orders.
            // Dropping the orders table first would fail on that dependency. Each dropped table
            // takes its own indexes with it.
            migrationBuilder.DropTable(
                name: "storefront_order_lines");

            migrationBuilder.DropTable(
                name: "storefront_orders");

            // The two indexes are dropped before the columns they cover are removed.
            migrationBuilder.DropIndex(
                name: "IX_products_store_listing",
                table: "products");

            migrationBuilder.DropIndex(
                name: "IX_businesses_PublicSlug",
                table: "businesses");

            // Dropping this column discards every product's listing flag. Running Up again sets
            // all of them back to false.
            migrationBuilder.DropColumn(
                name: "ShowInStore",
                table: "products");

            // Dropping this column discards every stored slug, and running Up again does not
            // restore them.
            migrationBuilder.DropColumn(
                name: "PublicSlug",
                table: "businesses");
        }
    }
}
