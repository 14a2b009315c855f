/*
 * Adds consignment support to the schema. It puts consignment amount columns and a nullable lot
 * reference on the existing sales invoice tables and creates six consignment tables: advances,
 * lots, lot lines, settlements, settlement advances and settlement charges. Foreign keys are
 * declared only from lot lines to lots and from settlement advances and settlement charges to
 * settlements, all with Restrict. Every new table carries BusinessId, and every composite index
 * created here begins with it. Down undoes Up by dropping the dependent tables before the ones
 * they reference, then the invoice-line index, then the added invoice columns.
 */
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class Consignment : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with a default of 0, so every invoice row that already
            // exists gets 0 when the column is added. numeric(18,4) keeps four decimal places and
            // up to fourteen integer digits, the same shape as the other money columns in this
            // migration.
            migrationBuilder.AddColumn<decimal>(
                name: "ConsignmentTotal",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Like ConsignmentTotal, this is filled with 0 on existing invoice lines, so code that
            // reads it never meets a null, even on lines saved before this migration.
            migrationBuilder.AddColumn<decimal>(
                name: "ConsignmentAmount",
                table: "sales_invoice_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // This column is nullable, so existing invoice lines get null. No foreign key to
            // consignment_lots is declared on it here, so the database does not check the value
            // against that table. Only the filtered index created further down covers it.
            migrationBuilder.AddColumn<Guid>(
                name: "ConsignmentLotId",
                table: "sales_invoice_lines",
                type: "uuid",
                nullable: true);

            // None of the uuid Id columns in this migration has a database default, so each insert
            // must supply its own Id. This table declares no foreign keys. ConsignorPartyId,
            // PaymentId and FinancialAccountId are required uuids, but they are not checked
            // against other tables. Amount and AppliedAmount are both required numeric(18,4)
            // values, and the schema sets no rule linking the two.
            migrationBuilder.CreateTable(
                name: "consignment_advances",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CancelledByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CancelledAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ConsignorPartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    PaymentId = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    AppliedAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ClientRef = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_consignment_advances", x => x.Id);
                });

            // CommissionPercent is numeric(7,4), so it can hold up to 999.9999; for example, 12.5
            // is stored as 12.5000. CommissionPerUnit is nullable, while CommissionPercent is
            // always required. Number is limited to 40 characters and is unique per business
            // through an index below.
            migrationBuilder.CreateTable(
                name: "consignment_lots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    ConsignorPartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    WarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CommissionPercent = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    CommissionPerUnit = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ClientRef = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_consignment_lots", x => x.Id);
                });

            // A settlement records its totals as stored columns (GrossSales, CommissionAmount,
            // ChargesKept, ChargesPaidOn, AdvanceApplied, NetPayable), and the schema does not tie
            // any of them to the others. QtySold uses numeric(18,6), the same scale as the
            // lot-line quantities. ConsignmentLotId is required but has no foreign key. Its
            // uniqueness per lot depends on Status, through the filtered index below.
            migrationBuilder.CreateTable(
                name: "consignment_settlements",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    ConsignmentLotId = table.Column<Guid>(type: "uuid", nullable: false),
                    ConsignorPartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    GrossSales = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    QtySold = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    CommissionPercent = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    CommissionPerUnit = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    CommissionAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ChargesKept = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    ChargesPaidOn = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    AdvanceApplied = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    NetPayable = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    PaidOnAccountId = table.Column<Guid>(type: "uuid", nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ClientRef = table.Column<Guid>(type: "uuid", nullable: true),
                    CancelledByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CancelledAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_consignment_settlements", x => x.Id);
                });

            // This table is created after consignment_lots because its foreign key needs the
            // principal table to exist first. For the same reason, the settlement child tables
            // come after consignment_settlements.
            migrationBuilder.CreateTable(
                name: "consignment_lot_lines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ConsignmentLotId = table.Column<Guid>(type: "uuid", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    VariantId = table.Column<Guid>(type: "uuid", nullable: true),
                    QtyReceived = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    QtySold = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    QtyReturned = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    QtyWasted = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: false),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_consignment_lot_lines", x => x.Id);
                    // All four quantities are numeric(18,6), so the allowance of 0.000001 is
                    // exactly one step at that scale. Example: with QtyReceived 10, the values
                    // sold 6, returned 3 and wasted 1 add up to 10, which is at most 10.000001, so
                    // the row passes. Raising wasted to 1.5 gives 10.5, and the update is
                    // rejected. Each of the three outgoing quantities must also be at least zero
                    // on its own.
                    table.CheckConstraint("ck_consignment_lot_line_qty", "\"QtySold\" >= 0 AND \"QtyReturned\" >= 0 AND \"QtyWasted\" >= 0 AND \"QtySold\" + \"QtyReturned\" + \"QtyWasted\" <= \"QtyReceived\" + 0.000001");
                    // Restrict means a lot that still has lines cannot be deleted. Its lines must
                    // be removed first, or the delete fails.
                    table.ForeignKey(
                        name: "FK_consignment_lot_lines_consignment_lots_ConsignmentLotId",
                        column: x => x.ConsignmentLotId,
                        principalTable: "consignment_lots",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Only ConsignmentSettlementId has a foreign key. ConsignmentAdvanceId is a plain
            // required uuid, and it is covered only by the BusinessId composite index below.
            // Amount is the portion recorded for this pairing of settlement and advance.
            migrationBuilder.CreateTable(
                name: "consignment_settlement_advances",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ConsignmentSettlementId = table.Column<Guid>(type: "uuid", nullable: false),
                    ConsignmentAdvanceId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_consignment_settlement_advances", x => x.Id);
                    // The trailing tilde shows that the name was cut to fit PostgreSQL's 63-byte
                    // identifier limit. Anything that refers to this constraint by name must use
                    // the shortened form exactly.
                    table.ForeignKey(
                        name: "FK_consignment_settlement_advances_consignment_settlements_Con~",
                        column: x => x.ConsignmentSettlementId,
                        principalTable: "consignment_settlements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Label is required and capped at 80 characters. RatePerUnit is optional and keeps six
            // decimals, while Amount is required and keeps four. Rows are numbered per settlement
            // through LineNo, but no unique index enforces that numbering.
            migrationBuilder.CreateTable(
                name: "consignment_settlement_charges",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ConsignmentSettlementId = table.Column<Guid>(type: "uuid", nullable: false),
                    LineNo = table.Column<int>(type: "integer", nullable: false),
                    Label = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                    RatePerUnit = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: true),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    KeptByArat = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_consignment_settlement_charges", x => x.Id);
                    // As with lot lines, a settlement that still has charge rows cannot be deleted
                    // until those rows are gone.
                    table.ForeignKey(
                        name: "FK_consignment_settlement_charges_consignment_settlements_Cons~",
                        column: x => x.ConsignmentSettlementId,
                        principalTable: "consignment_settlements",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The filter leaves out invoice lines whose ConsignmentLotId is null, so lines that
            // are not tied to a lot add no index entries. The index is not unique, so many invoice
            // lines may point at the same lot.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoice_lines_BusinessId_ConsignmentLotId",
                table: "sales_invoice_lines",
                columns: new[] { "BusinessId", "ConsignmentLotId" },
                filter: "\"ConsignmentLotId\" IS NOT NULL");

            // A given ClientRef can appear at most once per business in this table, so a second
            // insert with the same pair fails with a unique violation. Rows without a ClientRef
            // are left out of the index entirely, so any number of rows may lack one. Lots and
            // settlements use the same pattern.
            migrationBuilder.CreateIndex(
                name: "IX_consignment_advances_BusinessId_ClientRef",
                table: "consignment_advances",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            // This index serves lookups by consignor within a business, in date order. It is not
            // unique, so a consignor can have several advances on the same date.
            migrationBuilder.CreateIndex(
                name: "IX_consignment_advances_BusinessId_ConsignorPartyId_Date",
                table: "consignment_advances",
                columns: new[] { "BusinessId", "ConsignorPartyId", "Date" });

            // This index starts with BusinessId and serves per-business lookups of a lot's lines.
            migrationBuilder.CreateIndex(
                name: "IX_consignment_lot_lines_BusinessId_ConsignmentLotId",
                table: "consignment_lot_lines",
                columns: new[] { "BusinessId", "ConsignmentLotId" });

            migrationBuilder.CreateIndex(
                name: "IX_consignment_lot_lines_BusinessId_ProductId_VariantId",
                table: "consignment_lot_lines",
                columns: new[] { "BusinessId", "ProductId", "VariantId" });

            // This index covers the foreign key column on its own. A lookup by ConsignmentLotId
            // alone, such as the Restrict check when a lot is deleted, cannot use the
            // BusinessId-led index efficiently. The settlement child tables follow the same
            // pairing below.
            migrationBuilder.CreateIndex(
                name: "IX_consignment_lot_lines_ConsignmentLotId",
                table: "consignment_lot_lines",
                column: "ConsignmentLotId");

            migrationBuilder.CreateIndex(
                name: "IX_consignment_lots_BusinessId_ClientRef",
                table: "consignment_lots",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_consignment_lots_BusinessId_ConsignorPartyId_Date",
                table: "consignment_lots",
                columns: new[] { "BusinessId", "ConsignorPartyId", "Date" });

            // Lot numbers are unique only within a business, so two businesses may reuse the same
            // Number. Every row has a Number, and no filter is applied here.
            migrationBuilder.CreateIndex(
                name: "IX_consignment_lots_BusinessId_Number",
                table: "consignment_lots",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // This index lets queries filter lots by status within a business and read them in
            // date order.
            migrationBuilder.CreateIndex(
                name: "IX_consignment_lots_BusinessId_Status_Date",
                table: "consignment_lots",
                columns: new[] { "BusinessId", "Status", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_consignment_settlement_advances_BusinessId_ConsignmentAdvan~",
                table: "consignment_settlement_advances",
                columns: new[] { "BusinessId", "ConsignmentAdvanceId" });

            migrationBuilder.CreateIndex(
                name: "IX_consignment_settlement_advances_BusinessId_ConsignmentSettl~",
                table: "consignment_settlement_advances",
                columns: new[] { "BusinessId", "ConsignmentSettlementId" });

            migrationBuilder.CreateIndex(
                name: "IX_consignment_settlement_advances_ConsignmentSettlementId",
                table: "consignment_settlement_advances",
                column: "ConsignmentSettlementId");

            migrationBuilder.CreateIndex(
                name: "IX_consignment_settlement_charges_BusinessId_ConsignmentSettle~",
                table: "consignment_settlement_charges",
                columns: new[] { "BusinessId", "ConsignmentSettlementId" });

            migrationBuilder.CreateIndex(
                name: "IX_consignment_settlement_charges_ConsignmentSettlementId",
                table: "consignment_settlement_charges",
                column: "ConsignmentSettlementId");

            migrationBuilder.CreateIndex(
                name: "IX_consignment_settlements_BusinessId_ClientRef",
                table: "consignment_settlements",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            // The filter makes uniqueness apply only to rows whose Status is not 9. A lot can have
            // at most one settlement per business with any other status, while any number of rows
            // with Status 9 may exist for that lot. A second settlement for the same lot therefore
            // fails unless every existing one has Status 9.
            migrationBuilder.CreateIndex(
                name: "IX_consignment_settlements_BusinessId_ConsignmentLotId",
                table: "consignment_settlements",
                columns: new[] { "BusinessId", "ConsignmentLotId" },
                unique: true,
                filter: "\"Status\" <> 9");

            migrationBuilder.CreateIndex(
                name: "IX_consignment_settlements_BusinessId_ConsignorPartyId_Date",
                table: "consignment_settlements",
                columns: new[] { "BusinessId", "ConsignorPartyId", "Date" });

            // As with lots, settlement numbers are unique per business and required on every row.
            migrationBuilder.CreateIndex(
                name: "IX_consignment_settlements_BusinessId_Number",
                table: "consignment_settlements",
                columns: new[] { "BusinessId", "Number" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // This table has no foreign keys in either direction, so its place in the drop order
            // does not matter.
            migrationBuilder.DropTable(
                name: "consignment_advances");

            // Lot lines reference consignment_lots, so they must be dropped before that table is.
            // Otherwise the Restrict foreign key would block dropping the lots table.
            migrationBuilder.DropTable(
                name: "consignment_lot_lines");

            // The settlement advances and settlement charges both reference
            // consignment_settlements, so they are dropped ahead of it. Dropping a table in
            // PostgreSQL also drops the indexes on it, which is why Down drops no indexes for the
            // new tables.
            migrationBuilder.DropTable(
                name: "consignment_settlement_advances");

            migrationBuilder.DropTable(
                name: "consignment_settlement_charges");

            // The lots table can only be dropped here, once consignment_lot_lines is gone.
            migrationBuilder.DropTable(
                name: "consignment_lots");

            // Settlements are dropped last among the new tables, after both of their child tables.
            migrationBuilder.DropTable(
                name: "consignment_settlements");

            // The index is dropped by its exact name before its column goes. Renaming the index in
            // Up without changing it here as well would make Down fail.
            migrationBuilder.DropIndex(
                name: "IX_sales_invoice_lines_BusinessId_ConsignmentLotId",
                table: "sales_invoice_lines");

            // Dropping these columns discards every consignment amount and lot reference stored on
            // invoices, and running Up again does not bring them back; the amount columns return
            // as 0 and the lot references as null.
            migrationBuilder.DropColumn(
                name: "ConsignmentTotal",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "ConsignmentAmount",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "ConsignmentLotId",
                table: "sales_invoice_lines");
        }
    }
}
