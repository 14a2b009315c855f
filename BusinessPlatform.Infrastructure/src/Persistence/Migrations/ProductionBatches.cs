using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261113093000_ProductionBatches")]
    public partial class ProductionBatches : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Quantities and unit costs use numeric(18,6), which holds up to 999999999999.999999.
            // Money totals use numeric(18,4), which holds up to 99999999999999.9999. No foreign
            // keys are created to warehouses, branches, products or accounts. Cancellation is
            // recorded through Status and the Cancel columns, so the row is kept.
            migrationBuilder.CreateTable(
                name: "production_batches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true),
                    QtyBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    BatchNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    ExpiryDate = table.Column<DateOnly>(type: "date", nullable: true),
                    IngredientCost = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    OtherCost = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    OtherCostAccountId = table.Column<Guid>(type: "uuid", nullable: true),
                    OtherCostsJson = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    OutputValue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UnitCost = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ClientRef = table.Column<Guid>(type: "uuid", nullable: true),
                    CancelNote = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    CancelledByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CancelledAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_production_batches", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "production_batch_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductionBatchId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true),
                    BatchNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    ReceivedOn = table.Column<DateOnly>(type: "date", nullable: true),
                    ExpiryDate = table.Column<DateOnly>(type: "date", nullable: true),
                    QtyBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    UnitCost = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    Value = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_production_batch_lines", x => x.Id);
                    // Deleting a batch row also deletes its lines. Cancelling a batch leaves the
                    // lines in place.
                    table.ForeignKey(
                        name: "FK_production_batch_lines_production_batches_ProductionBatchId",
                        column: x => x.ProductionBatchId,
                        principalTable: "production_batches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // This serves loading all lines of one batch within a business.
            migrationBuilder.CreateIndex(
                name: "IX_production_batch_lines_BusinessId_ProductionBatchId",
                table: "production_batch_lines",
                columns: new[] { "BusinessId", "ProductionBatchId" });

            // The composite index starts with BusinessId, so this one is needed for lookups and
            // cascade deletes by ProductionBatchId alone.
            migrationBuilder.CreateIndex(
                name: "IX_production_batch_lines_ProductionBatchId",
                table: "production_batch_lines",
                column: "ProductionBatchId");

            // A repeated request with the same ClientRef hits a unique violation instead of
            // creating a second batch. Batches without a ClientRef are not limited.
            migrationBuilder.CreateIndex(
                name: "IX_production_batches_BusinessId_ClientRef",
                table: "production_batches",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_production_batches_BusinessId_Date",
                table: "production_batches",
                columns: new[] { "BusinessId", "Date" });

            // No status filter applies, so a cancelled batch keeps its number and that number
            // cannot be reused within the business.
            migrationBuilder.CreateIndex(
                name: "IX_production_batches_BusinessId_Number",
                table: "production_batches",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // This serves listing one product's batches by date within a business.
            migrationBuilder.CreateIndex(
                name: "IX_production_batches_BusinessId_ProductId_Date",
                table: "production_batches",
                columns: new[] { "BusinessId", "ProductId", "Date" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Lines must be dropped first because their foreign key references production_batches.
            migrationBuilder.DropTable(
                name: "production_batch_lines");

            migrationBuilder.DropTable(
                name: "production_batches");
        }
    }
}
