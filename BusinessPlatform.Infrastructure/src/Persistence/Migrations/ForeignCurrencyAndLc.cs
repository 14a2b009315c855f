/*
 * Entity Framework Core migration for PostgreSQL that adds foreign-currency amounts and exchange
 * rates to purchases and payments, and adds a letters_of_credit table with a child table of steps.
 * Up first extends the two existing tables, then creates the parent table before the steps table
 * because the steps table's foreign key needs it, and adds the indexes last. Down undoes this in
 * reverse, dropping the child table before its parent. Down removes the added columns and any data
 * stored in them.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116110547_ForeignCurrencyAndLc")]
    /// <inheritdoc />
    public partial class ForeignCurrencyAndLc : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing purchase rows get null here. The length of 3 allows
            // three-letter currency codes at most.
            migrationBuilder.AddColumn<string>(
                name: "Currency",
                table: "purchases",
                type: "character varying(3)",
                maxLength: 3,
                nullable: true);

            // numeric(18,6) keeps six decimal places and up to 12 digits before the point, so a
            // rate such as 110.254300 is stored exactly.
            migrationBuilder.AddColumn<decimal>(
                name: "ExchangeRate",
                table: "purchases",
                type: "numeric(18,6)",
                precision: 18,
                scale: 6,
                nullable: true);

            // The only purchases column added as NOT NULL. The default of 0 is what PostgreSQL
            // writes into rows that already exist, so the column can be added to a filled table.
            migrationBuilder.AddColumn<decimal>(
                name: "ForeignPaid",
                table: "purchases",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Nullable, unlike ForeignPaid, so a purchase with no foreign total stores null rather
            // than 0.
            migrationBuilder.AddColumn<decimal>(
                name: "ForeignTotal",
                table: "purchases",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: true);

            // This column gets an index further down, but no foreign key is declared for it in
            // this migration. The database therefore does not check its values against
            // letters_of_credit.
            migrationBuilder.AddColumn<Guid>(
                name: "LetterOfCreditId",
                table: "purchases",
                type: "uuid",
                nullable: true);

            // Same precision and scale as the purchase rate, so a rate can be copied between the
            // two tables without rounding.
            migrationBuilder.AddColumn<decimal>(
                name: "ExchangeRate",
                table: "payments",
                type: "numeric(18,6)",
                precision: 18,
                scale: 6,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "ForeignAmount",
                table: "payments",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "ForeignCurrency",
                table: "payments",
                type: "character varying(3)",
                maxLength: 3,
                nullable: true);

            // Nullable money column with two decimal places, like the other payment amounts added
            // here.
            migrationBuilder.AddColumn<decimal>(
                name: "FxAccountOut",
                table: "payments",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: true);

            // NOT NULL with a default of 0, so existing payments start with no difference
            // recorded, matching ForeignPaid on purchases.
            migrationBuilder.AddColumn<decimal>(
                name: "FxDifference",
                table: "payments",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);

            // Created before letter_of_credit_steps, whose foreign key points at this table. The
            // date columns are PostgreSQL date values with no time part. Only OpenedOn is
            // required.
            migrationBuilder.CreateTable(
                name: "letters_of_credit",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: false),
                    BankAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    SupplierId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    Currency = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                    AmountFc = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    MarginPercent = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    OpenedOn = table.Column<DateOnly>(type: "date", nullable: false),
                    ExpiryOn = table.Column<DateOnly>(type: "date", nullable: true),
                    ShippedOn = table.Column<DateOnly>(type: "date", nullable: true),
                    RetiredOn = table.Column<DateOnly>(type: "date", nullable: true),
                    MarginHeld = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Notes = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ClientRef = table.Column<Guid>(type: "uuid", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Id is only a uuid with no default, so each row must arrive with its key
                    // already set.
                    table.PrimaryKey("PK_letters_of_credit", x => x.Id);
                });

            // Each row belongs to one letter through LetterOfCreditId. PurchaseId, PaymentId and
            // LoanAccountId are plain nullable uuids with no constraint in this migration.
            // IsCancelled and the Cancelled* columns mark a step as cancelled while the row is
            // kept.
            migrationBuilder.CreateTable(
                name: "letter_of_credit_steps",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    LetterOfCreditId = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    ForeignAmount = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    ExchangeRate = table.Column<decimal>(type: "numeric(18,6)", precision: 18, scale: 6, nullable: true),
                    FxDifference = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    PurchaseId = table.Column<Guid>(type: "uuid", nullable: true),
                    PaymentId = table.Column<Guid>(type: "uuid", nullable: true),
                    LoanAccountId = table.Column<Guid>(type: "uuid", nullable: true),
                    MarginUsed = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ClientRef = table.Column<Guid>(type: "uuid", nullable: true),
                    IsCancelled = table.Column<bool>(type: "boolean", nullable: false),
                    CancelledAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CancelledByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Primary key on Id, as in the parent table.
                    table.PrimaryKey("PK_letter_of_credit_steps", x => x.Id);
                    // Restrict makes PostgreSQL refuse to delete a letter while any step still
                    // references it. Its steps must be removed first.
                    table.ForeignKey(
                        name: "FK_letter_of_credit_steps_letters_of_credit_LetterOfCreditId",
                        column: x => x.LetterOfCreditId,
                        principalTable: "letters_of_credit",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The filter keeps purchases with a null LetterOfCreditId out of the index, so the
            // index holds only purchases linked to a letter.
            migrationBuilder.CreateIndex(
                name: "IX_purchases_BusinessId_LetterOfCreditId",
                table: "purchases",
                columns: new[] { "BusinessId", "LetterOfCreditId" },
                filter: "\"LetterOfCreditId\" IS NOT NULL");

            // Unique only among non-null ClientRef values. Many steps may have no ClientRef, but
            // inserting a second step with the same BusinessId and ClientRef fails.
            migrationBuilder.CreateIndex(
                name: "IX_letter_of_credit_steps_BusinessId_ClientRef",
                table: "letter_of_credit_steps",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            // Serves lookups of all steps of one letter within a business.
            migrationBuilder.CreateIndex(
                name: "IX_letter_of_credit_steps_BusinessId_LetterOfCreditId",
                table: "letter_of_credit_steps",
                columns: new[] { "BusinessId", "LetterOfCreditId" });

            // Step numbers must be unique within a business across all letters, not only within
            // one letter.
            migrationBuilder.CreateIndex(
                name: "IX_letter_of_credit_steps_BusinessId_Number",
                table: "letter_of_credit_steps",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // Not unique, so several steps may name the same payment. Rows with a null PaymentId
            // are left out of the index.
            migrationBuilder.CreateIndex(
                name: "IX_letter_of_credit_steps_BusinessId_PaymentId",
                table: "letter_of_credit_steps",
                columns: new[] { "BusinessId", "PaymentId" },
                filter: "\"PaymentId\" IS NOT NULL");

            // Single-column index on the foreign-key column. It lets checks against the foreign
            // key find the child rows without scanning the table.
            migrationBuilder.CreateIndex(
                name: "IX_letter_of_credit_steps_LetterOfCreditId",
                table: "letter_of_credit_steps",
                column: "LetterOfCreditId");

            // Same partial unique rule as the steps' ClientRef. Nulls are allowed many times,
            // while a repeated non-null value within a business is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_letters_of_credit_BusinessId_ClientRef",
                table: "letters_of_credit",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            // Letter numbers are unique per business, so two businesses may each have a letter
            // with the same Number.
            migrationBuilder.CreateIndex(
                name: "IX_letters_of_credit_BusinessId_Number",
                table: "letters_of_credit",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // The column order lets a query filter on business and status, then take a range of
            // OpenedOn or sort by it, from one index.
            migrationBuilder.CreateIndex(
                name: "IX_letters_of_credit_BusinessId_Status_OpenedOn",
                table: "letters_of_credit",
                columns: new[] { "BusinessId", "Status", "OpenedOn" });

            // Serves listing the letters of one supplier within a business.
            migrationBuilder.CreateIndex(
                name: "IX_letters_of_credit_BusinessId_SupplierId",
                table: "letters_of_credit",
                columns: new[] { "BusinessId", "SupplierId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first because its foreign key references letters_of_credit. Dropping the
            // parent while the child table still exists would fail.
            migrationBuilder.DropTable(
                name: "letter_of_credit_steps");

            migrationBuilder.DropTable(
                name: "letters_of_credit");

            // Removed before the purchases columns it covers are dropped.
            migrationBuilder.DropIndex(
                name: "IX_purchases_BusinessId_LetterOfCreditId",
                table: "purchases");

            // Each DropColumn below discards its stored values, so applying Up again after Down
            // brings back nulls or the 0 defaults rather than the old data.
            migrationBuilder.DropColumn(
                name: "Currency",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ExchangeRate",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ForeignPaid",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ForeignTotal",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "LetterOfCreditId",
                table: "purchases");

            // The payments columns are removed last. No index in this migration covers them, so
            // they can be dropped directly.
            migrationBuilder.DropColumn(
                name: "ExchangeRate",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ForeignAmount",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ForeignCurrency",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "FxAccountOut",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "FxDifference",
                table: "payments");

        }

    }
}
