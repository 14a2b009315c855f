/*
 * Extends the product serial schema and adds a warranty claim table in PostgreSQL, with Up
 * applying the changes and Down reverting them. Up adds two nullable label columns to products and
 * a second serial plus a unit cost to product_serials. It then creates warranty_claims and its
 * indexes, including two partial unique indexes that enforce per-business uniqueness only for rows
 * meeting a filter. Down drops the claim table first and removes the index on Serial2 before
 * dropping that column.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261102093000_SerialsAndWarrantyClaims")]
    public partial class SerialsAndWarrantyClaims : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with no default, so existing product rows receive NULL and
            // the step succeeds on a populated table.
            migrationBuilder.AddColumn<string>(
                name: "Serial2Label",
                table: "products",
                type: "character varying(30)",
                maxLength: 30,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "SerialLabel",
                table: "products",
                type: "character varying(30)",
                maxLength: 30,
                nullable: true);

            // Existing serial rows get NULL here, which the partial unique index created below
            // ignores, so the migration cannot fail on duplicate values in old data.
            migrationBuilder.AddColumn<string>(
                name: "Serial2",
                table: "product_serials",
                type: "character varying(80)",
                maxLength: 80,
                nullable: true);

            // numeric(18,4) holds up to 14 integer digits and 4 decimals, so 12345.67891 is
            // rounded to 12345.6789. Being nullable, existing rows read as NULL rather than zero.
            migrationBuilder.AddColumn<decimal>(
                name: "UnitCost",
                table: "product_serials",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            // Every non-nullable column without a default must be supplied on insert. That
            // includes the three money amounts, the booleans, Status, ReceivedOn and the audit
            // fields.
            migrationBuilder.CreateTable(
                name: "warranty_claims",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    WarrantyRecordId = table.Column<Guid>(type: "uuid", nullable: true),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true),
                    Serial = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Fault = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ReceivedOn = table.Column<DateOnly>(type: "date", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    VendorPartyId = table.Column<Guid>(type: "uuid", nullable: true),
                    SentOn = table.Column<DateOnly>(type: "date", nullable: true),
                    BackOn = table.Column<DateOnly>(type: "date", nullable: true),
                    Resolution = table.Column<int>(type: "integer", nullable: true),
                    ReplacementSerial = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Notes = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    OutOfWarranty = table.Column<bool>(type: "boolean", nullable: false),
                    ExpectedOn = table.Column<DateOnly>(type: "date", nullable: true),
                    ReplacedFromStock = table.Column<bool>(type: "boolean", nullable: false),
                    ReplacementProductId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReplacementVariantId = table.Column<Guid>(type: "uuid", nullable: true),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReplacementCost = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ReceivableAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ReplacedOn = table.Column<DateOnly>(type: "date", nullable: true),
                    ReplaceVoucherId = table.Column<Guid>(type: "uuid", nullable: true),
                    VendorUnitReceived = table.Column<bool>(type: "boolean", nullable: false),
                    VendorUnitValue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    VendorUnitSerial = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    VendorVoucherId = table.Column<Guid>(type: "uuid", nullable: true),
                    VendorRejected = table.Column<bool>(type: "boolean", nullable: false),
                    RejectVoucherId = table.Column<Guid>(type: "uuid", nullable: true),
                    DeliveredOn = table.Column<DateOnly>(type: "date", nullable: true),
                    DeliveredAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid key has no database default, so the application must assign Id
                    // before inserting.
                    table.PrimaryKey("PK_warranty_claims", x => x.Id);
                });

            // The filter makes uniqueness apply only to rows whose Serial2 has a value. Any number
            // of rows for the same business and product may leave it NULL, but two rows may not
            // share a non-null Serial2.
            migrationBuilder.CreateIndex(
                name: "ux_product_serials_serial2",
                table: "product_serials",
                columns: new[] { "BusinessId", "ProductId", "Serial2" },
                unique: true,
                filter: "\"Serial2\" IS NOT NULL");

            // Claim numbers must be unique within one business, while different businesses may
            // reuse the same Number.
            migrationBuilder.CreateIndex(
                name: "IX_warranty_claims_BusinessId_Number",
                table: "warranty_claims",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // This index is non-unique and serves lookups by serial within a business. Because
            // BusinessId leads, queries that do not filter on BusinessId gain little from it.
            migrationBuilder.CreateIndex(
                name: "IX_warranty_claims_BusinessId_Serial",
                table: "warranty_claims",
                columns: new[] { "BusinessId", "Serial" });

            // The column order supports filtering by business and status, then ordering or ranging
            // on ReceivedOn within that status.
            migrationBuilder.CreateIndex(
                name: "IX_warranty_claims_BusinessId_Status_ReceivedOn",
                table: "warranty_claims",
                columns: new[] { "BusinessId", "Status", "ReceivedOn" });

            // Only claims with Status 0, 1 or 2 take part, so a product serial can have at most
            // one such claim per business while claims in other statuses can repeat. PostgreSQL
            // treats NULLs as distinct here, so claims with no Serial are not limited.
            migrationBuilder.CreateIndex(
                name: "ux_warranty_claims_open",
                table: "warranty_claims",
                columns: new[] { "BusinessId", "ProductId", "Serial" },
                unique: true,
                filter: "\"Status\" IN (0, 1, 2)");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes all its indexes, so none of them needs a separate
            // DropIndex.
            migrationBuilder.DropTable(
                name: "warranty_claims");

            // This runs before Serial2 is dropped. Dropping the column first would remove the
            // index with it, and this DropIndex would then fail on a missing index.
            migrationBuilder.DropIndex(
                name: "ux_product_serials_serial2",
                table: "product_serials");

            // Reverting discards any values stored in these columns, and Up brings them back only
            // as NULL.
            migrationBuilder.DropColumn(
                name: "Serial2Label",
                table: "products");

            migrationBuilder.DropColumn(
                name: "SerialLabel",
                table: "products");

            migrationBuilder.DropColumn(
                name: "Serial2",
                table: "product_serials");

            migrationBuilder.DropColumn(
                name: "UnitCost",
                table: "product_serials");
        }
    }
}
