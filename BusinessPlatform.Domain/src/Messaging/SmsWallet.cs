using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Messaging;

/// <summary>One SmsWallet per lead/Aegis user (2.8.2.83 change 6.2). Splits the
/// shared credit pool into IncludedRemaining (plan grant, resets with a new
/// subscription PeriodStart/End) and PurchasedRemaining (top-ups/manual grants/
/// expiring promos, expire OUTSIDE the wallet table — SmsWalletCreditGroup rows
/// carry that expiry) per the Sonnet spec section D. Control-plane scope, keyed
/// by OwnerUserId not TenantId: the buyer's identity follows them across every
/// business tenant they own, same reasoning as SmsTopUpOrder/UserPushSubscription.
/// LifetimeUsed is a computed rollup (SUM of consumed Adjust=-1 analytics rows),
/// never a cached column to drift — matches SmsWalletCreditGroup's derived
/// RemainingCredits convention.
/// </summary>
public class SmsWallet : AuditableEntity
{
    /// <summary>
    /// Aegis user who owns the wallet; one wallet per owner across all tenants.
    /// </summary>
    public Guid OwnerUserId { get; set; }

    /// <summary>Snapshot from the plan at period start — kept for the admin
    /// "plan vs used" comparison even after IncludedRemaining is decremented
    /// past zero and into the purchased pool (overflow).</summary>
    public int IncludedGrant { get; set; }

    /// <summary>Drained BEFORE PurchasedRemaining always — a purchased credit
    /// outliving the period it was bought for is the whole point of it being
    /// purchased, never lapsed by an unrelated period rollover.</summary>
    public int IncludedRemaining { get; set; }

    /// <summary>
    /// Top-up and grant credits, spent only after IncludedRemaining is used up; their expiry is
    /// held on the credit-group rows.
    /// </summary>
    public int PurchasedRemaining { get; set; }

    /// <summary>The OLDEST non-expired RECEIVED top-up's ExpiryPolicy end date —
    /// refreshed from SmsCreditGroupService.RefreshWalletExpiry on every
    /// wallet-touching path (GrantTopUp/GrantCredits/OpenWallet/DeductCredits),
    /// the "next date anything will cost you something" for the wallet panel
    /// countdown.</summary>
    public DateTimeOffset? PurchasedExpiresAtUtc { get; set; }

    /// <summary>Nightly rollup from SmsCampaignAnalytics — never written directly
    /// by the send path or a grant; SmsWalletRollup.NightlyAsync owns it, matching
    /// CampaignRollup's same isolation rule.</summary>
    public long LifetimeUsed { get; set; }

    /// <summary>The current plan subscription's period — OpenWallet rebuilds
    /// IncludedRemaining/IncludedGrant to the plan basket whenever a second
    /// business opens a fresh wallet for an already-paying owner.</summary>
    public DateTimeOffset? PeriodStartUtc { get; set; }
    /// <summary>
    /// End of the current plan period, which goes with PeriodStartUtc.
    /// </summary>
    public DateTimeOffset? PeriodEndUtc { get; set; }
}
