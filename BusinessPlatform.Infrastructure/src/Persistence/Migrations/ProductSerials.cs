/*
 * An Entity Framework Core migration for PostgreSQL that creates the product_serials table, which
 * holds one row per serial number and business. Up creates the table first and then its five
 * indexes, since each index needs the table to exist. Down undoes this by dropping the table.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261101145415_ProductSerials")]
    public partial class ProductSerials : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The xmin column has the PostgreSQL type xid and is marked as a row version, so it
            // serves as the optimistic concurrency token. ReceivedOn is a plain date with no time
            // part.
            migrationBuilder.CreateTable(
                name: "product_serials",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: true),
                    Serial = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ReceivedOn = table.Column<DateOnly>(type: "date", nullable: false),
                    PurchaseId = table.Column<Guid>(type: "uuid", nullable: true),
                    AdjustmentId = table.Column<Guid>(type: "uuid", nullable: true),
                    SalesInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    SalesInvoiceLineId = table.Column<Guid>(type: "uuid", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint declared. ProductId, PurchaseId,
                    // AdjustmentId and the other id columns are plain uuid columns with no foreign
                    // key in this migration.
                    table.PrimaryKey("PK_product_serials", x => x.Id);
                });

            // This is a partial index. Rows with a null AdjustmentId get no entry, so the index
            // covers only serials linked to an adjustment.
            migrationBuilder.CreateIndex(
                name: "IX_product_serials_BusinessId_AdjustmentId",
                table: "product_serials",
                columns: new[] { "BusinessId", "AdjustmentId" },
                filter: "\"AdjustmentId\" IS NOT NULL");

            // A serial may repeat across products or businesses, but not within one product of one
            // business. For example, inserting "A1" twice for the same BusinessId and ProductId
            // fails on this index.
            migrationBuilder.CreateIndex(
                name: "IX_product_serials_BusinessId_ProductId_Serial",
                table: "product_serials",
                columns: new[] { "BusinessId", "ProductId", "Serial" },
                unique: true);

            // This index is non-unique, and many serials of a product can share a status.
            migrationBuilder.CreateIndex(
                name: "IX_product_serials_BusinessId_ProductId_Status",
                table: "product_serials",
                columns: new[] { "BusinessId", "ProductId", "Status" });

            // Like the adjustment index, it holds only rows whose PurchaseId is set.
            migrationBuilder.CreateIndex(
                name: "IX_product_serials_BusinessId_PurchaseId",
                table: "product_serials",
                columns: new[] { "BusinessId", "PurchaseId" },
                filter: "\"PurchaseId\" IS NOT NULL");

            // Only rows whose SalesInvoiceId is set get an entry here.
            migrationBuilder.CreateIndex(
                name: "IX_product_serials_BusinessId_SalesInvoiceId",
                table: "product_serials",
                columns: new[] { "BusinessId", "SalesInvoiceId" },
                filter: "\"SalesInvoiceId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table in PostgreSQL also removes its indexes and deletes every stored
            // serial row.
            migrationBuilder.DropTable(
                name: "product_serials");
        }
    }
}
