/*
 * Adds a PostgreSQL table of output lines for production batches. Each row records a product, an
 * optional variant, a base quantity, an optional share percent, an optional batch number and
 * expiry date, a unit cost and a value, plus audit and business columns. Up creates the table with
 * a cascading foreign key to production_batches, then two indexes on it. Down drops the table. Up
 * needs production_batches to exist already.
 */
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261116005906_ProductionByProducts")]
    public partial class ProductionByProducts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Value keeps 12 decimal places, twice the 6 of QtyBase and UnitCost, so a product of
            // such numbers such as 1.5 × 2.25 = 3.375 fits without rounding. SharePercent at
            // numeric(9,4) holds up to 99999.9999.
            migrationBuilder.CreateTable(
                name: "production_batch_outputs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductionBatchId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true),
                    QtyBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    SharePercent = table.Column<decimal>(type: "numeric(9,4)", precision: 9, scale: 4, nullable: true),
                    BatchNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    ExpiryDate = table.Column<DateOnly>(type: "date", nullable: true),
                    UnitCost = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    Value = table.Column<decimal>(type: "numeric(28,12)", precision: 28, scale: 12, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Id is the only key and no unique constraint covers batch and product, so one
                    // batch may list the same product on several rows.
                    table.PrimaryKey("PK_production_batch_outputs", x => x.Id);
                    // Deleting a production_batches row also deletes all of its output rows.
                    table.ForeignKey(
                        name: "FK_production_batch_outputs_production_batches_ProductionBatch~",
                        column: x => x.ProductionBatchId,
                        principalTable: "production_batches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // BusinessId leads this index, so it serves queries that filter by business, or by
            // business and batch together.
            migrationBuilder.CreateIndex(
                name: "IX_production_batch_outputs_BusinessId_ProductionBatchId",
                table: "production_batch_outputs",
                columns: new[] { "BusinessId", "ProductionBatchId" });

            // This index serves lookups and cascade deletes that filter by batch alone, which the
            // composite index cannot serve because BusinessId comes first.
            migrationBuilder.CreateIndex(
                name: "IX_production_batch_outputs_ProductionBatchId",
                table: "production_batch_outputs",
                column: "ProductionBatchId");
        }

        /// <summary>
        /// Rolling back removes the table, so every stored output row is lost.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its indexes and foreign key, so Down needs no
            // separate drop calls for them.
            migrationBuilder.DropTable(
                name: "production_batch_outputs");
        }
    }
}
