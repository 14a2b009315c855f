/*
 * Extends the PostgreSQL schema for SMS credits and one-time codes. Up adds columns to plans,
 * notification_logs and account_profiles, then creates four tables that share the same audit
 * columns (CreatedAtUtc, CreatedByUserId, UpdatedAtUtc, UpdatedByUserId). It then builds indexes
 * on those tables and on the existing ones, and finally a raw-SQL expression index. Each table is
 * created before its indexes, which is why the index calls come last. Down works in reverse and
 * drops the added columns last, so any data written to them is lost on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddSmsCreditsAndOneTimeCodes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing plans rows receive 0, because a non-nullable column added to a populated
            // table needs a value. The default also stays on the column for later inserts that
            // omit it.
            migrationBuilder.AddColumn<int>(
                name: "SmsIncludedMonthly",
                table: "plans",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // numeric(18,4) keeps four decimal places and up to 14 digits before the point, so a
            // rate of 0.25 is stored exactly as 0.2500. The column is nullable, so existing plans
            // get null rather than a rate.
            migrationBuilder.AddColumn<decimal>(
                name: "SmsRatePerSms",
                table: "plans",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            // This follows the same pattern as SmsIncludedMonthly: every existing
            // notification_logs row starts with 0 in Credits.
            migrationBuilder.AddColumn<int>(
                name: "Credits",
                table: "notification_logs",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // The column is nullable, so every existing profile starts with no verification
            // timestamp.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "PhoneVerifiedAtUtc",
                table: "account_profiles",
                type: "timestamp with time zone",
                nullable: true);

            // Only a primary key is declared here; UserId and CreatedByUserId get no foreign key
            // constraint. PostgreSQL rejects a Destination longer than 256 characters or a
            // CodeHash longer than 64, so callers must stay within those limits.
            migrationBuilder.CreateTable(
                name: "otp_challenges",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Purpose = table.Column<int>(type: "integer", nullable: false),
                    Channel = table.Column<int>(type: "integer", nullable: false),
                    Destination = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    CodeHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ExpiresAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    ConsumedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_otp_challenges", x => x.Id);
                });

            // Each row stores a Credits amount next to a BalanceAfter value. The database does not
            // relate BalanceAfter to Credits or to earlier rows for the same owner; any such rule
            // has to be kept by the code that writes entries.
            migrationBuilder.CreateTable(
                name: "sms_credit_entries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    Credits = table.Column<int>(type: "integer", nullable: false),
                    BalanceAfter = table.Column<int>(type: "integer", nullable: false),
                    ReferenceId = table.Column<Guid>(type: "uuid", nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sms_credit_entries", x => x.Id);
                });

            // Amount and RatePerSms use the same numeric(18,4) type as plans.SmsRatePerSms, but no
            // constraint ties Amount to Credits or RatePerSms. CurrencyCode holds at most three
            // characters, and SenderMsisdn at most 20.
            migrationBuilder.CreateTable(
                name: "sms_topup_orders",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Credits = table.Column<int>(type: "integer", nullable: false),
                    RatePerSms = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CurrencyCode = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                    SenderMsisdn = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    TrxId = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    ScreenshotUrl = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Note = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    SubmittedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ReviewedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReviewedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    RejectionReason = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sms_topup_orders", x => x.Id);
                });

            // LifetimeUsed is bigint while the other counters are int. This lets the running total
            // pass 2,147,483,647 without overflowing the column.
            migrationBuilder.CreateTable(
                name: "sms_wallets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    IncludedGrant = table.Column<int>(type: "integer", nullable: false),
                    IncludedRemaining = table.Column<int>(type: "integer", nullable: false),
                    PurchasedRemaining = table.Column<int>(type: "integer", nullable: false),
                    PurchasedExpiresAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LifetimeUsed = table.Column<long>(type: "bigint", nullable: false),
                    PeriodStartUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    PeriodEndUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sms_wallets", x => x.Id);
                });

            // This is a partial index: only rows whose Channel equals 0 are indexed. PostgreSQL
            // uses it only for queries whose WHERE clause implies that same predicate. The column
            // name is quoted because unquoted identifiers are folded to lower case and would not
            // match the mixed-case column.
            migrationBuilder.CreateIndex(
                name: "ix_notification_logs_sms_sent",
                table: "notification_logs",
                column: "CreatedAtUtc",
                filter: "\"Channel\" = 0");

            // Profiles with a null Phone are left out of the index. The index is not unique, so
            // two profiles may still hold the same number.
            migrationBuilder.CreateIndex(
                name: "IX_account_profiles_Phone",
                table: "account_profiles",
                column: "Phone",
                filter: "\"Phone\" IS NOT NULL");

            // Id is stored descending within each Destination and Purpose pair. A query filtered
            // on those two columns can therefore read rows in descending Id order straight from
            // the index, without a separate sort.
            migrationBuilder.CreateIndex(
                name: "IX_otp_challenges_Destination_Purpose_Id",
                table: "otp_challenges",
                columns: new[] { "Destination", "Purpose", "Id" },
                descending: new[] { false, false, true });

            // A row stays in this index only while ConsumedAtUtc is null. Setting that column
            // removes the row, so the index covers just unconsumed challenges ordered by
            // ExpiresAtUtc.
            migrationBuilder.CreateIndex(
                name: "ix_otp_challenges_live",
                table: "otp_challenges",
                column: "ExpiresAtUtc",
                filter: "\"ConsumedAtUtc\" IS NULL");

            // This uses the same owner-then-descending-Id layout as the otp_challenges index. It
            // serves listing one owner's entries in descending Id order.
            migrationBuilder.CreateIndex(
                name: "IX_sms_credit_entries_OwnerUserId_Id",
                table: "sms_credit_entries",
                columns: new[] { "OwnerUserId", "Id" },
                descending: new[] { false, true });

            // This repeats the owner-then-descending-Id layout for top-up orders, so one owner's
            // orders can be paged from the index.
            migrationBuilder.CreateIndex(
                name: "IX_sms_topup_orders_OwnerUserId_Id",
                table: "sms_topup_orders",
                columns: new[] { "OwnerUserId", "Id" },
                descending: new[] { false, true });

            // Leading with Status lets a query filter orders by a single status value and still
            // read them in descending Id order.
            migrationBuilder.CreateIndex(
                name: "IX_sms_topup_orders_Status_Id",
                table: "sms_topup_orders",
                columns: new[] { "Status", "Id" },
                descending: new[] { false, true });

            // The unique flag allows at most one wallet per OwnerUserId; inserting a second wallet
            // for the same owner fails with a unique-violation error. Code that creates wallets
            // must therefore look for an existing one first or handle that error.
            migrationBuilder.CreateIndex(
                name: "IX_sms_wallets_OwnerUserId",
                table: "sms_wallets",
                column: "OwnerUserId",
                unique: true);

            // Only wallets with PurchasedRemaining above 0 are indexed, so wallets whose purchased
            // credits are used up drop out. Queries must include that same condition for
            // PostgreSQL to choose this index.
            migrationBuilder.CreateIndex(
                name: "ix_sms_wallets_purchase_expiry",
                table: "sms_wallets",
                column: "PurchasedExpiresAtUtc",
                filter: "\"PurchasedRemaining\" > 0");

            // Case-insensitive e-mail lookups; the index is kept outside the EF model, as Down notes.
            migrationBuilder.Sql("CREATE INDEX IF NOT EXISTS ix_account_profiles_email_lower ON account_profiles (lower(\"Email\"));", suppressTransaction: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The expression index is dropped by name with IF EXISTS, so rollback does not fail
            // when the index was never created. It must be dropped explicitly because
            // account_profiles survives Down.
            migrationBuilder.Sql("DROP INDEX IF EXISTS ix_account_profiles_email_lower;", suppressTransaction: false);

            // Dropping these four tables also removes every index built on them, which is why Down
            // names no drop for those indexes.
            migrationBuilder.DropTable(
                name: "otp_challenges");

            migrationBuilder.DropTable(
                name: "sms_credit_entries");

            migrationBuilder.DropTable(
                name: "sms_topup_orders");

            migrationBuilder.DropTable(
                name: "sms_wallets");

            // These two indexes sit on tables that remain after rollback, so each needs its own
            // DropIndex call.
            migrationBuilder.DropIndex(
                name: "ix_notification_logs_sms_sent",
                table: "notification_logs");

            migrationBuilder.DropIndex(
                name: "IX_account_profiles_Phone",
                table: "account_profiles");

            // Dropping these columns discards their values. Running Up again refills them with 0
            // or null, not with the previous data.
            migrationBuilder.DropColumn(
                name: "SmsIncludedMonthly",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "SmsRatePerSms",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "Credits",
                table: "notification_logs");

            migrationBuilder.DropColumn(
                name: "PhoneVerifiedAtUtc",
                table: "account_profiles");
        }
    }
}
