/*
 * Extends the schema for warranty tracking. Up adds two required integer columns to products and
 * creates the warranty_records table with three composite indexes, and Down removes the same
 * objects. The records table keeps a business id on every row, and each index leads with that
 * column, so lookups are scoped to one business first. No foreign keys are declared, so the record
 * ids are not checked against other tables by the database.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Bảo hành: bảng warranty_records và 2 cột điều khoản `WarrantyDuration` + `WarrantyUnit` trên products.
    /// </summary>
    public partial class AddWarranty : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is NOT NULL, existing product rows need a value. The default of 0
            // fills them, so every product already in the table starts with duration 0 and unit 0.
            migrationBuilder.AddColumn<int>(
                name: "WarrantyDuration",
                table: "products",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "WarrantyUnit",
                table: "products",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Qty is numeric(18,6), which allows 12 digits before the point and 6 after; for
            // example, 2.5 is stored as 2.500000. StartAtUtc keeps the full timestamp, while
            // StartDate and EndDate keep only the calendar date, and EndDate may be left null.
            migrationBuilder.CreateTable(
                name: "warranty_records",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    SalesInvoiceId = table.Column<Guid>(type: "uuid", nullable: false),
                    SalesInvoiceLineId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true),
                    Serial = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Qty = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    Unit = table.Column<int>(type: "integer", nullable: false),
                    Duration = table.Column<int>(type: "integer", nullable: false),
                    StartAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    StartDate = table.Column<DateOnly>(type: "date", nullable: false),
                    EndDate = table.Column<DateOnly>(type: "date", nullable: true),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_warranty_records", x => x.Id);
                });

            // This index lets a query filter on one business and a range of EndDate values. In a
            // PostgreSQL B-tree index, rows with a null EndDate are still stored.
            migrationBuilder.CreateIndex(
                name: "IX_warranty_records_BusinessId_EndDate",
                table: "warranty_records",
                columns: new[] { "BusinessId", "EndDate" });

            migrationBuilder.CreateIndex(
                name: "IX_warranty_records_BusinessId_SalesInvoiceId",
                table: "warranty_records",
                columns: new[] { "BusinessId", "SalesInvoiceId" });

            // The index is not unique, so the same Serial, or several nulls, can appear more than
            // once within a business.
            migrationBuilder.CreateIndex(
                name: "IX_warranty_records_BusinessId_Serial",
                table: "warranty_records",
                columns: new[] { "BusinessId", "Serial" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the table together with its primary key and indexes. Down then removes the two
            // product columns, which discards any warranty terms stored in them.
            migrationBuilder.DropTable(
                name: "warranty_records");

            migrationBuilder.DropColumn(
                name: "WarrantyDuration",
                table: "products");

            migrationBuilder.DropColumn(
                name: "WarrantyUnit",
                table: "products");
        }
    }
}
