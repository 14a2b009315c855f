/*
 * Schema migration that adds an affiliate program to the PostgreSQL database and back-fills a
 * monthly recurring revenue figure for subscriptions. Up first adds MrrAmount to subscriptions,
 * WalletApplied to subscription payments and a nullable AffiliateId to coupons. It then creates
 * the affiliate, daily click, commission, payout and referral tables with their keys and indexes.
 * The coupon foreign key is added only after the affiliates table exists, and the raw SQL
 * back-fill runs last because it writes the MrrAmount column added at the start. Down removes the
 * tables that reference affiliates before affiliates itself, then drops the added columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260816093000_AddAffiliateProgram")]
    public partial class AddAffiliateProgram : Migration
    {
        /// <summary>
        /// Back-fill MRR for active subscriptions from the latest verified payment per
        /// subscription, less its discount and never below 0. A yearly cycle is spread
        /// over 12 months; every other cycle uses the monthly price. A comp (payment
        /// amount 0) is skipped and keeps its current MRR.
        ///
        /// <c>DISTINCT ON (...) ORDER BY x, y DESC</c> is PostgreSQL's "latest row per
        /// group" idiom.
        /// </summary>
        private static void BackfillMrr(MigrationBuilder b) => b.Sql(
@"WITH latest AS (
    SELECT DISTINCT ON (sp.""SubscriptionId"")
           sp.""SubscriptionId"", sp.""Amount"", sp.""DiscountAmount""
    FROM subscription_payments sp
    WHERE sp.""Status"" = 1                                  -- Verified
    ORDER BY sp.""SubscriptionId"", sp.""ReviewedAtUtc"" DESC NULLS LAST
)
UPDATE subscriptions s
SET ""MrrAmount"" = CASE
    WHEN s.""BillingCycle"" = 1                              -- Yearly
        THEN ROUND(GREATEST(p.""PriceYearly"" - l.""DiscountAmount"", 0) / 12.0, 2)
    ELSE ROUND(GREATEST(p.""PriceMonthly"" - l.""DiscountAmount"", 0), 2)
END
FROM plans p, latest l
WHERE s.""PlanId"" = p.""Id""
  AND l.""SubscriptionId"" = s.""Id""
  AND s.""Status"" = 2                                       -- Active
  AND l.""Amount"" <> 0;                                     -- a comp stays at 0",
            suppressTransaction: false);

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-null with default 0, so every existing subscription starts at 0 and only rows
            // matched by BackfillMrr at the end of Up receive a value. Inactive subscriptions,
            // those with no verified payment and comps stay at 0. For example, a yearly plan
            // priced 1200 with a latest discount of 120 gives ROUND(1080 / 12.0, 2) = 90.00, and a
            // monthly plan at 100 with a discount of 150 is clamped by GREATEST to 0.
            migrationBuilder.AddColumn<decimal>(
                name: "MrrAmount",
                table: "subscriptions",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Added with default 0 so existing payment rows satisfy the not-null rule; nothing in
            // this migration fills it further, and BackfillMrr does not read it.
            migrationBuilder.AddColumn<decimal>(
                name: "WalletApplied",
                table: "subscription_payments",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Nullable, so existing coupons get null and belong to no affiliate. Its foreign key
            // needs the affiliates table, which is why that constraint is added near the end of Up
            // rather than here.
            migrationBuilder.AddColumn<Guid>(
                name: "AffiliateId",
                table: "coupons",
                type: "uuid",
                nullable: true);

            // Holds one row per affiliate and calendar day, which the unique index on AffiliateId
            // and Day created below enforces. Id is a separate surrogate key, and Clicks is a
            // plain integer count.
            migrationBuilder.CreateTable(
                name: "affiliate_clicks_daily",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AffiliateId = table.Column<Guid>(type: "uuid", nullable: false),
                    Day = table.Column<DateOnly>(type: "date", nullable: false),
                    Clicks = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_affiliate_clicks_daily", x => x.Id);
                });

            // UserId and all contact fields are nullable, so an affiliate can exist without a
            // linked user account. The filtered unique index below allows at most one affiliate
            // per user. CommissionPercent is numeric(7,4), so it holds values up to 999.9999 with
            // four decimals, and MinPayoutAmount may be null.
            migrationBuilder.CreateTable(
                name: "affiliates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: true),
                    Name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Email = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Phone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    Note = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ApprovedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ApprovedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    StatusReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    CommissionPercent = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    MinPayoutAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    PayoutMethod = table.Column<int>(type: "integer", nullable: false),
                    PayoutAccountNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    PayoutAccountName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    PayoutBankName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_affiliates", x => x.Id);
                });

            // Each row records a BaseAmount, the Percent applied and the resulting Amount in a
            // currency code of at most three characters, and MaturesAtUtc is required. ReferralId,
            // SubscriptionPaymentId, DesktopLicensePaymentId and CustomerUserId are all nullable,
            // and of these only SubscriptionPaymentId gets a foreign key below.
            migrationBuilder.CreateTable(
                name: "affiliate_commissions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AffiliateId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReferralId = table.Column<Guid>(type: "uuid", nullable: true),
                    SubscriptionPaymentId = table.Column<Guid>(type: "uuid", nullable: true),
                    DesktopLicensePaymentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CustomerUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BaseAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Percent = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CurrencyCode = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    MaturesAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_affiliate_commissions", x => x.Id);
                    // Restrict makes the database refuse to delete an affiliate while any
                    // commission row still points at it, so commissions must go first; Down drops
                    // this table before affiliates for that reason.
                    table.ForeignKey(
                        name: "FK_affiliate_commissions_affiliates_AffiliateId",
                        column: x => x.AffiliateId,
                        principalTable: "affiliates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // The constraint name ends in a tilde because it was cut to fit PostgreSQL's
                    // 63-character identifier limit, so anything that drops it by name must use
                    // this exact text. Restrict stops a subscription payment from being deleted
                    // while a commission references it.
                    table.ForeignKey(
                        name: "FK_affiliate_commissions_subscription_payments_SubscriptionPay~",
                        column: x => x.SubscriptionPaymentId,
                        principalTable: "subscription_payments",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // A payout stores its own Method and account columns, separate from the affiliate's
            // Payout columns. Its processing fields (ProcessedByUserId, ProcessedAtUtc, TrxId,
            // RejectionReason) are nullable, while Amount, CurrencyCode, Status and RequestedAtUtc
            // are required.
            migrationBuilder.CreateTable(
                name: "affiliate_payouts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AffiliateId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CurrencyCode = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                    Method = table.Column<int>(type: "integer", nullable: false),
                    AccountNumber = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    AccountName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    BankName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    RequestedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    ProcessedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    ProcessedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    TrxId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Note = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    RejectionReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    SubscriptionPaymentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_affiliate_payouts", x => x.Id);
                    // As with commissions, Restrict blocks deleting an affiliate that still has
                    // payout rows.
                    table.ForeignKey(
                        name: "FK_affiliate_payouts_affiliates_AffiliateId",
                        column: x => x.AffiliateId,
                        principalTable: "affiliates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Code is required and at most 40 characters, while CouponId and ConvertedAtUtc are
            // nullable. ReferredUserId is required, and the unique index created below lets each
            // user appear in at most one referral across all affiliates.
            migrationBuilder.CreateTable(
                name: "affiliate_referrals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    AffiliateId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReferredUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    ReferredEmail = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    Code = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    CouponId = table.Column<Guid>(type: "uuid", nullable: true),
                    ConvertedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_affiliate_referrals", x => x.Id);
                    // Restrict here means an affiliate with referral rows cannot be deleted until
                    // those rows are gone.
                    table.ForeignKey(
                        name: "FK_affiliate_referrals_affiliates_AffiliateId",
                        column: x => x.AffiliateId,
                        principalTable: "affiliates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Indexes the coupon column added earlier; the matching foreign key is created at the
            // end of Up.
            migrationBuilder.CreateIndex(
                name: "IX_coupons_AffiliateId",
                table: "coupons",
                column: "AffiliateId");

            // Unique on the pair, so inserting a second row for the same affiliate and day fails
            // with a unique violation instead of creating a duplicate.
            migrationBuilder.CreateIndex(
                name: "IX_affiliate_clicks_daily_AffiliateId_Day",
                table: "affiliate_clicks_daily",
                columns: new[] { "AffiliateId", "Day" },
                unique: true);

            // Serves lookups of all commissions for one affiliate.
            migrationBuilder.CreateIndex(
                name: "IX_affiliate_commissions_AffiliateId",
                table: "affiliate_commissions",
                column: "AffiliateId");

            // Serves lookups of commissions by desktop license payment.
            migrationBuilder.CreateIndex(
                name: "IX_affiliate_commissions_DesktopLicensePaymentId",
                table: "affiliate_commissions",
                column: "DesktopLicensePaymentId");

            // Composite index with Status first, so it serves lookups that match one status and
            // then range over MaturesAtUtc, such as commissions in a given status that mature
            // before some time.
            migrationBuilder.CreateIndex(
                name: "IX_affiliate_commissions_Status_MaturesAtUtc",
                table: "affiliate_commissions",
                columns: new[] { "Status", "MaturesAtUtc" });

            // Serves lookups of commissions by subscription payment, including the checks
            // PostgreSQL runs for the Restrict rule when a payment is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_affiliate_commissions_SubscriptionPaymentId",
                table: "affiliate_commissions",
                column: "SubscriptionPaymentId");

            // Serves lookups of all payouts for one affiliate.
            migrationBuilder.CreateIndex(
                name: "IX_affiliate_payouts_AffiliateId",
                table: "affiliate_payouts",
                column: "AffiliateId");

            // Non-unique index on Status, for filtering payouts by state.
            migrationBuilder.CreateIndex(
                name: "IX_affiliate_payouts_Status",
                table: "affiliate_payouts",
                column: "Status");

            // Serves lookups of all referrals for one affiliate.
            migrationBuilder.CreateIndex(
                name: "IX_affiliate_referrals_AffiliateId",
                table: "affiliate_referrals",
                column: "AffiliateId");

            // Not unique: several referral rows may share a code, so a lookup by code can return
            // more than one row.
            migrationBuilder.CreateIndex(
                name: "IX_affiliate_referrals_Code",
                table: "affiliate_referrals",
                column: "Code");

            // Unique without a filter; because ReferredUserId is non-nullable, every referral
            // names exactly one user and a second referral for that user is rejected.
            migrationBuilder.CreateIndex(
                name: "IX_affiliate_referrals_ReferredUserId",
                table: "affiliate_referrals",
                column: "ReferredUserId",
                unique: true);

            // The filter leaves rows with a null UserId out of the index, so any number of
            // affiliates can lack a user while each non-null UserId maps to one affiliate. The
            // escaped quotes keep the column name case-sensitive in PostgreSQL.
            migrationBuilder.CreateIndex(
                name: "IX_affiliates_UserId",
                table: "affiliates",
                column: "UserId",
                unique: true,
                filter: "\"UserId\" IS NOT NULL");

            // Placed after the affiliates table is created, since a foreign key needs its
            // principal table to exist. Restrict refuses to delete an affiliate that any coupon
            // still references.
            migrationBuilder.AddForeignKey(
                name: "FK_coupons_affiliates_AffiliateId",
                table: "coupons",
                column: "AffiliateId",
                principalTable: "affiliates",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);

            // Fills MrrAmount, added above, from the payments already recorded.
            BackfillMrr(migrationBuilder);
        }

        /// <summary>
        /// Undoes Up in dependency order. MRR values are not kept anywhere: dropping MrrAmount
        /// discards what BackfillMrr wrote, and running Up again recomputes them from the payments.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first so that the affiliates table can be removed further down without this
            // constraint blocking it.
            migrationBuilder.DropForeignKey(
                name: "FK_coupons_affiliates_AffiliateId",
                table: "coupons");

            // Dropping a table also drops its own indexes and constraints, so the click table's
            // unique index needs no separate call.
            migrationBuilder.DropTable(
                name: "affiliate_clicks_daily");

            // Dropped before affiliates because its Restrict foreign key points at it; its foreign
            // key to subscription_payments goes with the table.
            migrationBuilder.DropTable(
                name: "affiliate_commissions");

            // Dropped before affiliates for the same reason as commissions.
            migrationBuilder.DropTable(
                name: "affiliate_payouts");

            // Dropped before affiliates for the same reason, and its unique and code indexes go
            // with it.
            migrationBuilder.DropTable(
                name: "affiliate_referrals");

            // Dropped only after every table and constraint that references it has been removed
            // above.
            migrationBuilder.DropTable(
                name: "affiliates");

            // Removed before the AffiliateId column it covers is dropped below.
            migrationBuilder.DropIndex(
                name: "IX_coupons_AffiliateId",
                table: "coupons");

            // Discards the MRR values, including those filled by BackfillMrr.
            migrationBuilder.DropColumn(
                name: "MrrAmount",
                table: "subscriptions");

            // Discards any WalletApplied amounts recorded on payments since Up ran.
            migrationBuilder.DropColumn(
                name: "WalletApplied",
                table: "subscription_payments");

            // Dropped last, after both its foreign key and its index are gone.
            migrationBuilder.DropColumn(
                name: "AffiliateId",
                table: "coupons");
        }
    }
}
