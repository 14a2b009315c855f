/*
 * Creates four PostgreSQL tables for a business's fixed assets, loans, loan repayments and owner
 * equity entries, and removes them again on rollback. Each table is keyed by a Guid and carries a
 * BusinessId plus created and updated audit columns. Up builds the tables first, creating
 * loan_repayments after loans so its foreign key has a target, and then adds the indexes. Down
 * drops loan_repayments before loans because the foreign key between them would otherwise block
 * dropping loans. Money columns use numeric(18,4), dates use date, and enumerated fields are
 * stored as integers.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddCapitalLoansAndFixedAssets : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The numeric(18,4) type allows 14 digits before the point and 4 after, so the largest
            // storable Cost is 99999999999999.9999. LastDepreciatedOn, DisposalDate and
            // DisposalProceeds are nullable, so an asset row can exist without any of them.
            migrationBuilder.CreateTable(
                name: "fixed_assets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Name = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: false),
                    Category = table.Column<int>(type: "integer", nullable: false),
                    PurchaseDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Cost = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    SalvageValue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    UsefulLifeMonths = table.Column<int>(type: "integer", nullable: false),
                    AccumulatedDepreciation = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    LastDepreciatedOn = table.Column<DateOnly>(type: "date", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    DisposalDate = table.Column<DateOnly>(type: "date", nullable: true),
                    DisposalProceeds = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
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
                    // The primary key is the only constraint on this table, so BusinessId is
                    // indexed below but not enforced as a foreign key.
                    table.PrimaryKey("PK_fixed_assets", x => x.Id);
                });

            // The xmin column is declared with rowVersion: true, so EF Core treats it as a
            // concurrency token. An update that carries a stale value matches no row, and EF Core
            // reports a concurrency conflict. The table stores OutstandingPrincipal as its own
            // column beside PrincipalAmount, so the database does not derive it from the repayment
            // rows.
            migrationBuilder.CreateTable(
                name: "loans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Lender = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    PrincipalAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    OutstandingPrincipal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    InterestRatePct = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    FinancialAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CancelledAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CancelReason = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // This table must exist before loan_repayments is created, because that
                    // table's foreign key names loans and its Id primary key as the principal.
                    table.PrimaryKey("PK_loans", x => x.Id);
                });

            // Unlike the other three tables, owner_equity_entries has a nullable Number and no
            // xmin column, so updates to these rows get no row-version check. Cancellation is
            // stored on the row as a nullable timestamp and reason.
            migrationBuilder.CreateTable(
                name: "owner_equity_entries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    Direction = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    FinancialAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CancelledAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CancelReason = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_owner_equity_entries", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "loan_repayments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    LoanId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    PrincipalAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    InterestAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    FinancialAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_loan_repayments", x => x.Id);
                    // ReferentialAction.Restrict makes the database refuse to delete a loan that
                    // still has repayment rows instead of cascading the delete. Those repayments
                    // must be removed before the loan.
                    table.ForeignKey(
                        name: "FK_loan_repayments_loans_LoanId",
                        column: x => x.LoanId,
                        principalTable: "loans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // This unique index on (BusinessId, Number) lets two businesses reuse the same Number.
            // It rejects a duplicate within one business, so inserting a second asset with the
            // same BusinessId and an equal Number fails.
            migrationBuilder.CreateIndex(
                name: "IX_fixed_assets_BusinessId_Number",
                table: "fixed_assets",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // BusinessId leads each composite index, so a business-scoped query that filters by
            // Status and then a PurchaseDate range can use it. A query on Status alone, without
            // BusinessId, cannot seek on the leading column.
            migrationBuilder.CreateIndex(
                name: "IX_fixed_assets_BusinessId_Status_PurchaseDate",
                table: "fixed_assets",
                columns: new[] { "BusinessId", "Status", "PurchaseDate" });

            // The key order BusinessId, LoanId, Date lets one loan's repayments within a business
            // be read back in date order.
            migrationBuilder.CreateIndex(
                name: "IX_loan_repayments_BusinessId_LoanId_Date",
                table: "loan_repayments",
                columns: new[] { "BusinessId", "LoanId", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_loan_repayments_BusinessId_Number",
                table: "loan_repayments",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // This single-column index serves lookups by LoanId alone. That includes the check the
            // restricting foreign key makes when a loan row is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_loan_repayments_LoanId",
                table: "loan_repayments",
                column: "LoanId");

            // This index follows the same rule as for fixed assets: a loan Number must be unique
            // within a business but may repeat across businesses.
            migrationBuilder.CreateIndex(
                name: "IX_loans_BusinessId_Number",
                table: "loans",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // This index mirrors the fixed asset index, pairing Status with the loan Date so one
            // business's loans in a given status can be scanned by date range.
            migrationBuilder.CreateIndex(
                name: "IX_loans_BusinessId_Status_Date",
                table: "loans",
                columns: new[] { "BusinessId", "Status", "Date" });

            migrationBuilder.CreateIndex(
                name: "IX_owner_equity_entries_BusinessId_Date",
                table: "owner_equity_entries",
                columns: new[] { "BusinessId", "Date" });

            // Number is nullable here, and PostgreSQL treats nulls as distinct in a unique index
            // by default. Any number of entries in one business may therefore lack a Number, while
            // non-null Numbers stay unique per business.
            migrationBuilder.CreateIndex(
                name: "IX_owner_equity_entries_BusinessId_Number",
                table: "owner_equity_entries",
                columns: new[] { "BusinessId", "Number" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its indexes and constraints, so Down needs no separate
            // DropIndex calls.
            migrationBuilder.DropTable(
                name: "fixed_assets");

            // loan_repayments is dropped before loans because its restricting foreign key still
            // references that table.
            migrationBuilder.DropTable(
                name: "loan_repayments");

            migrationBuilder.DropTable(
                name: "owner_equity_entries");

            // loans goes last, once no remaining table references it.
            migrationBuilder.DropTable(
                name: "loans");
        }
    }
}
