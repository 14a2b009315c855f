/*
 * Defines an Entity Framework Core migration for PostgreSQL. Up creates the stock_shortfalls
 * table, keyed by Id, and adds two indexes. Down drops the table again.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261022070306_OversoldShortfalls")]
    public partial class OversoldShortfalls : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // No foreign keys are declared, so the database does not check the invoice, product,
            // warehouse or user ids. QtyBase and UnitCost are numeric(18,6), which allows 12
            // digits before the point and 6 after, such as 123456789012.123456. Both review
            // columns are nullable, so a row can be stored with no review values.
            migrationBuilder.CreateTable(
                name: "stock_shortfalls",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SalesInvoiceId = table.Column<Guid>(type: "uuid", nullable: false),
                    SalesInvoiceLineId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    QtyBase = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    UnitCost = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    OccurredOn = table.Column<DateOnly>(type: "date", nullable: false),
                    Source = table.Column<int>(type: "integer", nullable: false),
                    ReviewedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ReviewedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_stock_shortfalls", x => x.Id);
                });

            // BusinessId leads the key, so this index helps queries that filter by business and
            // ReviewedAtUtc (including IS NULL) and then range over or sort by OccurredOn.
            migrationBuilder.CreateIndex(
                name: "IX_stock_shortfalls_BusinessId_ReviewedAtUtc_OccurredOn",
                table: "stock_shortfalls",
                columns: new[] { "BusinessId", "ReviewedAtUtc", "OccurredOn" });

            // NullsDistinct false makes PostgreSQL treat NULLs as equal here. Two rows for the
            // same business, invoice line and product that both have a NULL VariantId therefore
            // conflict. PostgreSQL's 63-character identifier limit is why the name ends in "~".
            migrationBuilder.CreateIndex(
                name: "IX_stock_shortfalls_BusinessId_SalesInvoiceLineId_ProductId_Va~",
                table: "stock_shortfalls",
                columns: new[] { "BusinessId", "SalesInvoiceLineId", "ProductId", "VariantId" },
                unique: true)
                .Annotation("Npgsql:NullsDistinct", false);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes both of its indexes, and all rows in it are lost.
            migrationBuilder.DropTable("stock_shortfalls");
        }
    }
}
