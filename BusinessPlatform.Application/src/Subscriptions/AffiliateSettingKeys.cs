namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// The affiliate programme's configuration, read from the shared
/// <c>settings</c> store — admin-tunable without a deploy.
/// The one place the keys are named.
/// </summary>
public static class AffiliateSettingKeys
{
    /// <summary>Turns payouts on/off. New affiliates always enrol; an off switch stops
    /// the per-sub payout row forming (no flood of missed work).</summary>
    public const string Enabled = "affiliate.enabled";

    /// <summary>Kept for a deployment: the programme may start paying before it is
    /// flipped on, so the claim is not backdated.</summary>
    public const string CommissionPercent = "affiliate.commission_percent";
    /// <summary>
    /// Whether commission keeps paying on renewals beyond the first payment.
    /// </summary>
    public const string Recurring = "affiliate.recurring";
    /// <summary>
    /// The renewal rate, used only when the recurring switch is on.
    /// </summary>
    public const string RecurringPercent = "affiliate.recurring_commission_percent";
    /// <summary>
    /// Discount given to the referred customer, ticked down by the discount cycle.
    /// </summary>
    public const string DiscountPercent = "affiliate.discount_percent";

    /// <summary>Monthly/Quarterly/Yearly — which fee ticks the per-referral discount
    /// down. Never lifetime.</summary>
    public const string DiscountCycle = "affiliate.discount_cycle";
    /// <summary>
    /// Accrued commission stays unpaid until it reaches this amount.
    /// </summary>
    public const string MinPayoutAmount = "affiliate.min_payout";

    /// <summary>Pending → payable lag. Cancel/refund inside it removes the row.</summary>
    public const string HoldDays = "affiliate.hold_days";

    /// <summary>Signup-to-conversion window, frozen onto the affiliate row at enrol.</summary>
    public const string CookieDays = "affiliate.cookie_days";
    /// <summary>
    /// Whether a new affiliate is approved without manual review.
    /// </summary>
    public const string AutoApprove = "affiliate.auto_approve";
}
