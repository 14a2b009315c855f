using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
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

        /// <summary>
        /// Rolls back in dependency order: each foreign key and table that references another is
        /// removed before what it points to.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The coupons link to affiliates goes first so the affiliates table can be dropped
            // further down.
            migrationBuilder.DropForeignKey(
                name: "FK_coupons_affiliates_AffiliateId",
                table: "coupons");

            migrationBuilder.DropTable(
                name: "affiliate_clicks_daily");

            migrationBuilder.DropTable(
                name: "affiliate_commissions");

            migrationBuilder.DropTable(
                name: "affiliate_payouts");

            migrationBuilder.DropTable(
                name: "affiliate_referrals");

            // Dropped after the referral, payout, commission and click tables, which may reference
            // affiliates.
            migrationBuilder.DropTable(
                name: "affiliates");

            // The index on coupons.AffiliateId is removed before its column, which is dropped
            // last.
            migrationBuilder.DropIndex(
                name: "IX_coupons_AffiliateId",
                table: "coupons");

            // Dropping MrrAmount also discards the values filled in by BackfillMrr, so re-applying
            // the migration recomputes them from payments.
            migrationBuilder.DropColumn(
                name: "MrrAmount",
                table: "subscriptions");

            migrationBuilder.DropColumn(
                name: "WalletApplied",
                table: "subscription_payments");

            migrationBuilder.DropColumn(
                name: "AffiliateId",
                table: "coupons");
        }
    }
}
