using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Subscriptions;

public class Coupon : AuditableEntity
{
    /// <summary>
    /// The code customers enter. It is expected to be unique.
    /// </summary>
    public string Code { get; set; } = null!;
    public string? Description { get; set; }

    public CouponType Type { get; set; }
    /// <summary>Percentage 0..100, or a fixed amount in the plan's currency.</summary>
    public decimal Value { get; set; }
    /// <summary>Ceiling on a percentage discount's resolved amount. Ignored for a fixed-amount coupon.</summary>
    public decimal? MaxDiscountAmount { get; set; }
    /// <summary>
    /// The order total must reach this before the coupon applies. Null means no minimum.
    /// </summary>
    public decimal? MinPurchaseAmount { get; set; }

    public CouponScope AppliesTo { get; set; } = CouponScope.Plans;
    /// <summary>
    /// Null cycle or null plan means any cycle or any plan within AppliesTo.
    /// </summary>
    public BillingCycle? AppliesToCycle { get; set; }
    public Guid? AppliesToPlanId { get; set; }

    /// <summary>Null means unlimited. Counted against non-void redemptions only - see CouponRedemption.</summary>
    public int? MaxRedemptions { get; set; }
    /// <summary>
    /// Null means no per-user cap. Like MaxRedemptions, it is counted against redemptions.
    /// </summary>
    public int? PerUserLimit { get; set; }
    public DateTimeOffset? ValidFromUtc { get; set; }
    public DateTimeOffset? ValidUntilUtc { get; set; }
    /// <summary>
    /// Active, and within ValidFromUtc..ValidUntilUtc where each bound is null for open-ended, are
    /// both required for the coupon to apply.
    /// </summary>
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Listed under Cart's Available Coupon Codes. Not a secrecy mechanism - a code known to someone
    /// is redeemable regardless, so anything genuinely hidden must stay non-public or be AutoApply.
    /// </summary>
    public bool IsPublic { get; set; }
    /// <summary>
    /// Applied automatically at Cart, never manual. Needs exactly one eligible plan and a cycle that
    /// resolves to exactly one price.
    /// </summary>
    public bool AutoApply { get; set; }

    public ICollection<CouponRedemption> Redemptions { get; set; } = new List<CouponRedemption>();

    /// <summary>
    /// Set when the coupon belongs to an affiliate.
    /// </summary>
    public Guid? AffiliateId { get; set; }
    public Affiliate? Affiliate { get; set; }
}
