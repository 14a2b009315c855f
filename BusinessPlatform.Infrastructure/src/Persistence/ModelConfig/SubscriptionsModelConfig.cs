/*
 * Maps plans, subscriptions, payments, coupons, affiliates and platform settings and costs onto
 * PostgreSQL. The relationships form two chains. A plan owns features and is referenced by
 * subscriptions, which own payments that may cite a coupon. An affiliate owns referrals,
 * commissions and payouts, and a coupon may point to an affiliate. Unique indexes settle
 * concurrent writers: one subscription per owner, one live payment per transaction id, and one
 * daily click row per affiliate.
 */
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// EF model configuration for the platform's plans, subscriptions, coupons, affiliates and
/// platform-wide settings and costs. None of these rows belongs to a tenant.
/// </summary>
internal static class SubscriptionsModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<Plan>(e =>
        {
            e.ToTable("plans");
            // Codes are unique across active and inactive plans alike.
            e.Property(x => x.Code).HasMaxLength(40);
            e.HasIndex(x => x.Code).IsUnique();
            e.Property(x => x.Name).HasMaxLength(120);
            e.Property(x => x.Description).HasMaxLength(1000);
            e.Property(x => x.CurrencyCode).HasMaxLength(3);
            e.HasMany(x => x.Features).WithOne(x => x.Plan).HasForeignKey(x => x.PlanId);
        });

        b.Entity<PlanFeature>(e =>
        {
            e.ToTable("plan_features");
            e.Property(x => x.FeatureKey).HasMaxLength(80);
            // A feature key can appear at most once within a plan, but the same key can be reused
            // across plans.
            e.HasIndex(x => new { x.PlanId, x.FeatureKey }).IsUnique();
        });

        b.Entity<Subscription>(e =>
        {
            e.ToTable("subscriptions");
            // One subscription per owner: two concurrent first reads that both try to start a
            // trial are settled here.
            e.HasIndex(x => x.OwnerUserId).IsUnique();
            // Lets subscriptions be listed by status across all owners.
            e.HasIndex(x => x.Status);
            e.Property(x => x.SuspensionReason).HasMaxLength(500);
            // WithMany() with no argument means the plan has no collection of its subscriptions.
            e.HasOne(x => x.Plan).WithMany().HasForeignKey(x => x.PlanId);
            e.HasMany(x => x.Payments).WithOne(x => x.Subscription).HasForeignKey(x => x.SubscriptionId);
        });

        b.Entity<SubscriptionPayment>(e =>
        {
            e.ToTable("subscription_payments");
            e.Property(x => x.SenderMsisdn).HasMaxLength(32);
            // A transaction id pays for one live submission only; a rejected one (2) frees it.
            e.Property(x => x.TrxId).HasMaxLength(64);
            e.HasIndex(x => x.TrxId).IsUnique().HasFilter("\"TrxId\" IS NOT NULL AND \"Status\" <> 2");
            e.Property(x => x.MethodKey).HasMaxLength(40);
            e.Property(x => x.MethodLabel).HasMaxLength(120);
            e.Property(x => x.ScreenshotUrl).HasMaxLength(1000);
            e.Property(x => x.Note).HasMaxLength(1000);
            e.Property(x => x.RejectionReason).HasMaxLength(500);
            e.Property(x => x.CurrencyCode).HasMaxLength(3);
            // Serves payment queues by status, oldest submissions first.
            e.HasIndex(x => new { x.Status, x.SubmittedAtUtc });
            e.HasOne(x => x.Coupon).WithMany().HasForeignKey(x => x.CouponId);
        });

        b.Entity<PlatformSetting>(e =>
        {
            e.ToTable("platform_settings");
            e.Property(x => x.Key).HasMaxLength(120);
            // Each setting key maps to one row. The value is uncapped text.
            e.HasIndex(x => x.Key).IsUnique();
            e.Property(x => x.Value).HasColumnType("text");
        });

        b.Entity<PlatformCost>(e =>
        {
            e.ToTable("platform_costs");
            e.Property(x => x.Description).HasMaxLength(500);
            // Lets costs be ranged or grouped by date.
            e.HasIndex(x => x.Date);
        });

        b.Entity<Coupon>(e =>
        {
            e.ToTable("coupons");
            e.Property(x => x.Code).HasMaxLength(40);
            // A unique index on varchar compares strings exactly, so codes that differ only in
            // letter case, such as ABC and abc, count as different codes.
            e.HasIndex(x => x.Code).IsUnique();
            e.Property(x => x.Description).HasMaxLength(500);
            e.HasMany(x => x.Redemptions).WithOne(x => x.Coupon).HasForeignKey(x => x.CouponId);
            // A coupon may reference an affiliate. The affiliate entity has no collection of
            // coupons.
            e.HasOne(x => x.Affiliate).WithMany().HasForeignKey(x => x.AffiliateId);
        });

        b.Entity<CouponRedemption>(e =>
        {
            e.ToTable("coupon_redemptions");
            e.Property(x => x.BuyerPhone).HasMaxLength(32);
            // This index is not unique, so the database allows the same owner to redeem the same
            // coupon more than once.
            e.HasIndex(x => new { x.CouponId, x.OwnerUserId });
            e.HasIndex(x => x.SubscriptionPaymentId);
        });

        b.Entity<Affiliate>(e =>
        {
            e.ToTable("affiliates");
            // Affiliates with no user account stay out of this index, so any number of them can
            // exist. A user can back at most one affiliate.
            e.HasIndex(x => x.UserId).IsUnique().HasFilter("\"UserId\" IS NOT NULL");
            e.Property(x => x.Name).HasMaxLength(120);
            e.Property(x => x.Email).HasMaxLength(200);
            e.Property(x => x.Phone).HasMaxLength(32);
            e.Property(x => x.Note).HasMaxLength(1000);
            e.Property(x => x.StatusReason).HasMaxLength(500);
            // numeric(7,4) keeps four decimals and at most three digits before the point, so the
            // largest value is 999.9999, and 12.34567 is stored rounded to 12.3457.
            e.Property(x => x.CommissionPercent).HasPrecision(7, 4);
            e.Property(x => x.RecurringCommissionPercent).HasPrecision(7, 4);
            e.Property(x => x.PayoutAccountNumber).HasMaxLength(64);
            e.Property(x => x.PayoutAccountName).HasMaxLength(120);
            e.Property(x => x.PayoutBankName).HasMaxLength(120);
            e.HasMany(x => x.Referrals).WithOne(x => x.Affiliate).HasForeignKey(x => x.AffiliateId);
            e.HasMany(x => x.Commissions).WithOne(x => x.Affiliate).HasForeignKey(x => x.AffiliateId);
            e.HasMany(x => x.Payouts).WithOne(x => x.Affiliate).HasForeignKey(x => x.AffiliateId);
        });

        b.Entity<AffiliateReferral>(e =>
        {
            e.ToTable("affiliate_referrals");
            // A referred user carries exactly one claim.
            e.HasIndex(x => x.ReferredUserId).IsUnique();
            e.Property(x => x.ReferredEmail).HasMaxLength(200);
            e.Property(x => x.Code).HasMaxLength(40);
            // Referral codes are indexed for lookup but are not unique, so many referrals can
            // share one code.
            e.HasIndex(x => x.Code);
        });

        b.Entity<AffiliateCommission>(e =>
        {
            e.ToTable("affiliate_commissions");
            e.Property(x => x.Percent).HasPrecision(7, 4);
            e.Property(x => x.CurrencyCode).HasMaxLength(3);
            // Lets commissions in one status be found by their maturity time.
            e.HasIndex(x => new { x.Status, x.MaturesAtUtc });
            e.HasIndex(x => x.DesktopLicensePaymentId);
            // A commission may reference the subscription payment it came from. The payment has no
            // collection of commissions.
            e.HasOne(x => x.SubscriptionPayment).WithMany().HasForeignKey(x => x.SubscriptionPaymentId);
        });

        b.Entity<AffiliatePayout>(e =>
        {
            e.ToTable("affiliate_payouts");
            e.Property(x => x.CurrencyCode).HasMaxLength(3);
            e.Property(x => x.AccountNumber).HasMaxLength(64);
            e.Property(x => x.AccountName).HasMaxLength(120);
            e.Property(x => x.BankName).HasMaxLength(120);
            e.Property(x => x.TrxId).HasMaxLength(64);
            e.Property(x => x.Note).HasMaxLength(1000);
            e.Property(x => x.RejectionReason).HasMaxLength(500);
            // Lets payouts be listed by status across all affiliates.
            e.HasIndex(x => x.Status);
        });

        b.Entity<AffiliateClickDaily>(e =>
        {
            e.ToTable("affiliate_clicks_daily");
            // The click counter upserts ON CONFLICT (AffiliateId, Day).
            e.HasIndex(x => new { x.AffiliateId, x.Day }).IsUnique();
        });
    }
}
