/*
 * Creates the PostgreSQL schema for storing courier import batches and the consignments read from
 * them, and removes it again on rollback. Up creates courier_import_batches before
 * courier_consignments because consignments hold a foreign key to a batch, then adds the indexes.
 * Down drops the tables in the reverse order. Every index except the plain ImportBatchId one leads
 * with BusinessId, so each serves lookups scoped to a single business.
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
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260920093000_AddFCommerceCourier")]
    public partial class AddFCommerceCourier : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row per import run. TotalRows, Accepted, Skipped, DuplicatesInFile and Written
            // are independent non-null integers, and the database enforces no relation between
            // them. Error, ReportJson and FinishedAtUtc are nullable, so a batch can be stored
            // before it has finished. ReportJson is a length-limited varchar, not jsonb, so
            // PostgreSQL does not check that its content is valid JSON.
            migrationBuilder.CreateTable(
                name: "courier_import_batches",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Courier = table.Column<int>(type: "integer", nullable: false),
                    FileName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    FileSizeBytes = table.Column<int>(type: "integer", nullable: false),
                    TotalRows = table.Column<int>(type: "integer", nullable: false),
                    Accepted = table.Column<int>(type: "integer", nullable: false),
                    Skipped = table.Column<int>(type: "integer", nullable: false),
                    DuplicatesInFile = table.Column<int>(type: "integer", nullable: false),
                    Written = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Error = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    ReportJson = table.Column<string>(type: "character varying(16000)", maxLength: 16000, nullable: true),
                    FinishedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // No default value is declared for Id, so the inserting code must supply the
                    // Guid.
                    table.PrimaryKey("PK_courier_import_batches", x => x.Id);
                });

            // One row per consignment. The three money columns are numeric(18,4), which allows 14
            // integer digits and 4 decimals: 12345.6789 is stored exactly, while 1.23456 is
            // rounded to 1.2346. MatchedInvoiceId and CourierAccountId are plain uuid columns with
            // no foreign key here, so the database does not check that they point at existing
            // rows.
            migrationBuilder.CreateTable(
                name: "courier_consignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Courier = table.Column<int>(type: "integer", nullable: false),
                    ConsignmentNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    TrackingCode = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    InvoiceNo = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    RecipientName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    PhoneRaw = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    PhoneNormalized = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    PhoneValid = table.Column<bool>(type: "boolean", nullable: false),
                    Address = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    District = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    Thana = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                    RawStatus = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    ApprovalStatus = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    PaymentStatus = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Outcome = table.Column<int>(type: "integer", nullable: false),
                    OutcomeRank = table.Column<int>(type: "integer", nullable: false),
                    OrderedAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DeliveredAt = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CodAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    DeliveryCharge = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CodCharge = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Rider = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    MatchedInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    MatchMethod = table.Column<int>(type: "integer", nullable: true),
                    ImportBatchId = table.Column<Guid>(type: "uuid", nullable: true),
                    CourierAccountId = table.Column<Guid>(type: "uuid", nullable: true),
                    LastSyncedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The surrogate Id is the key. Uniqueness of the business-level consignment
                    // identity is enforced separately by the unique index below.
                    table.PrimaryKey("PK_courier_consignments", x => x.Id);
                    // With Cascade, deleting a batch also deletes every consignment whose
                    // ImportBatchId points at it. Because ImportBatchId is nullable, consignments
                    // with no batch have no link and are not affected by any batch delete.
                    table.ForeignKey(
                        name: "FK_courier_consignments_courier_import_batches_ImportBatchId",
                        column: x => x.ImportBatchId,
                        principalTable: "courier_import_batches",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Serves listing the consignments of one courier within one business.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_BusinessId_Courier",
                table: "courier_consignments",
                columns: new[] { "BusinessId", "Courier" });

            // This is the uniqueness rule for consignments. All three columns are non-nullable, so
            // the rule always applies. For example, inserting business B, courier 1, "C123" a
            // second time fails with a unique violation, whereas the same number under courier 2
            // is accepted.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_BusinessId_Courier_ConsignmentNo",
                table: "courier_consignments",
                columns: new[] { "BusinessId", "Courier", "ConsignmentNo" },
                unique: true);

            // Serves grouping or filtering a business's consignments by District.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_BusinessId_District",
                table: "courier_consignments",
                columns: new[] { "BusinessId", "District" });

            // Serves fetching the consignments of one batch within one business.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_BusinessId_ImportBatchId",
                table: "courier_consignments",
                columns: new[] { "BusinessId", "ImportBatchId" });

            // This partial index covers only rows where InvoiceNo is set, so rows without an
            // invoice number take no space in it. A query with an equality test on InvoiceNo
            // implies that condition and can use the index.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_BusinessId_InvoiceNo",
                table: "courier_consignments",
                columns: new[] { "BusinessId", "InvoiceNo" },
                filter: "\"InvoiceNo\" IS NOT NULL");

            // This is likewise a partial index: only consignments already linked to an invoice are
            // indexed, keyed by the matched invoice id within the business.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_BusinessId_MatchedInvoiceId",
                table: "courier_consignments",
                columns: new[] { "BusinessId", "MatchedInvoiceId" },
                filter: "\"MatchedInvoiceId\" IS NOT NULL");

            // Serves date-range queries on OrderedAt for one business. Null OrderedAt values are
            // included in this index because it has no filter.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_BusinessId_OrderedAt",
                table: "courier_consignments",
                columns: new[] { "BusinessId", "OrderedAt" });

            // Serves counting or filtering consignments by Outcome within a business. OutcomeRank
            // is not part of this index.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_BusinessId_Outcome",
                table: "courier_consignments",
                columns: new[] { "BusinessId", "Outcome" });

            // Serves finding a business's consignments by normalised phone number. This index is
            // not unique, so several consignments may share one phone number.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_BusinessId_PhoneNormalized",
                table: "courier_consignments",
                columns: new[] { "BusinessId", "PhoneNormalized" });

            // This partial index excludes rows with a null TrackingCode. Lookups by tracking code
            // within a business use it.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_BusinessId_TrackingCode",
                table: "courier_consignments",
                columns: new[] { "BusinessId", "TrackingCode" },
                filter: "\"TrackingCode\" IS NOT NULL");

            // This index keys on ImportBatchId alone, without BusinessId. It lets the foreign
            // key's cascade delete, which searches by batch id only, find the child rows without a
            // full scan.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_ImportBatchId",
                table: "courier_consignments",
                column: "ImportBatchId");

            // Serves finding a business's batches for one courier in a given Status.
            migrationBuilder.CreateIndex(
                name: "IX_courier_import_batches_BusinessId_Courier_Status",
                table: "courier_import_batches",
                columns: new[] { "BusinessId", "Courier", "Status" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Consignments are dropped first because their foreign key references
            // courier_import_batches. Dropping the batch table while that constraint still exists
            // would fail.
            migrationBuilder.DropTable(
                name: "courier_consignments");

            // By this point no foreign key references courier_import_batches, so the table can be
            // dropped along with its own index.
            migrationBuilder.DropTable(
                name: "courier_import_batches");
        }
    }
}
