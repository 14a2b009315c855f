using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Subscriptions;

/// <summary>A user's paid cloud plan.</summary>
public class Subscription : AuditableEntity
{
    public Guid OwnerUserId { get; set; }
    public Guid PlanId { get; set; }
    public Plan Plan { get; set; } = null!;
    /// <summary>
    /// The cycle of the current term. Each payment records its own cycle, so history survives a
    /// plan change.
    /// </summary>
    public BillingCycle BillingCycle { get; set; }
    public SubscriptionStatus Status { get; set; }

    public DateTimeOffset? TrialStartUtc { get; set; }
    public DateTimeOffset? TrialEndUtc { get; set; }
    public DateTimeOffset? CurrentPeriodStartUtc { get; set; }
    /// <summary>
    /// Null counts as unbounded in IsPaidAt. An Active subscription with no end has access
    /// indefinitely.
    /// </summary>
    public DateTimeOffset? CurrentPeriodEndUtc { get; set; }
    /// <summary>
    /// Bonus months the customer's current paid term runs beyond its cycle.
    /// </summary>
    public int PeriodBonusMonths { get; set; }
    /// <summary>Sales-cap overrides a super admin hand-keys for a reseller. When set, these win over the plan's own caps for this subscription only.</summary>
    public int? CustomMaxDevices { get; set; }
    /// <summary>Per-platform device caps set for this subscription. Null means the plan's own
    /// DesktopDevices/MobileDevices apply.</summary>
    public int? CustomDesktopDevices { get; set; }
    public int? CustomMobileDevices { get; set; }
    public DateTimeOffset? CancelledAtUtc { get; set; }
    /// <summary>Last computed monthly value of this subscription, in the plan's currency.
    /// </summary>
    public decimal MrrAmount { get; set; }
    /// <summary>
    /// When the subscription's access was suspended.
    /// </summary>
    public DateTimeOffset? SuspendedAtUtc { get; set; }
    public string? SuspensionReason { get; set; }

    /// <summary>
    /// When the subscription's provisioning window ends. Null means no window is open.
    /// </summary>
    public DateTimeOffset? ProvisionalUntilUtc { get; set; }

    /// <summary>
    /// True while a subscription awaiting payment is inside its provisioning window.
    /// </summary>
    public bool IsProvisionalAt(DateTimeOffset now) =>
        Status == SubscriptionStatus.PendingPayment
        && ProvisionalUntilUtc.HasValue
        && now <= ProvisionalUntilUtc.Value;

    /// <summary>
    /// When TrialEndUtc is null, the lifted comparison is false, so a trial without an end date
    /// grants no access.
    /// </summary>
    public bool IsTrialingAt(DateTimeOffset now) =>
        Status == SubscriptionStatus.Trialing && now <= TrialEndUtc;

    /// <summary>
    /// The boundary is inclusive: access holds at the exact CurrentPeriodEndUtc instant.
    /// </summary>
    public bool IsPaidAt(DateTimeOffset now) =>
        Status == SubscriptionStatus.Active && (CurrentPeriodEndUtc is null || now <= CurrentPeriodEndUtc);
    /// <summary>
    /// A provisional subscription is not included here. Callers needing that must also check
    /// IsProvisionalAt.
    /// </summary>
    public bool HasAccessAt(DateTimeOffset now) => IsTrialingAt(now) || IsPaidAt(now);

    /// <summary>
    /// Length of a provisioning window. ProvisionalUntilUtc is expected to be set from it.
    /// </summary>
    public static readonly TimeSpan ProvisionalWindow = TimeSpan.FromHours(24);
    public ICollection<SubscriptionPayment> Payments { get; set; } = new List<SubscriptionPayment>();
}

public class SubscriptionPayment : AuditableEntity
{
    public Guid SubscriptionId { get; set; }
    public Subscription Subscription { get; set; } = null!;
    /// <summary>
    /// Copied at submission, so a later plan change does not alter what this payment bought.
    /// </summary>
    public Guid PlanId { get; set; }

    public BillingCycle BillingCycle { get; set; }
    /// <summary>
    /// Promotional months added on top of the cycle. Null when none were recorded.
    /// </summary>
    public int? BonusMonths { get; set; }
    /// <summary>
    /// What the customer reports paying. Compare with ExpectedAmount, which is the total after
    /// discount, credit and wallet deductions.
    /// </summary>
    public decimal Amount { get; set; }

    public SubscriptionPaymentProvider Provider { get; set; }
    public string? SenderMsisdn { get; set; }
    /// <summary>
    /// Provider transaction reference, used to match the transfer during review.
    /// </summary>
    public string? TrxId { get; set; }
    /// <summary>The admin-configured method's key and display name at the moment this was submitted - stamped from the catalog so an edit or delete afterwards does not falsify the customer's record.</summary>
    public string? MethodKey { get; set; }
    public string? MethodLabel { get; set; }
    public string? ScreenshotUrl { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// Only an approved payment should extend the subscription period.
    /// </summary>
    public PaymentVerificationStatus Status { get; set; }
    public DateTimeOffset SubmittedAtUtc { get; set; }
    public Guid? ReviewedByUserId { get; set; }
    public DateTimeOffset? ReviewedAtUtc { get; set; }
    public string? RejectionReason { get; set; }

    /// <summary>The coupon applied to this payment, if any.
    /// </summary>
    public Guid? CouponId { get; set; }
    public Coupon? Coupon { get; set; }
    public decimal DiscountAmount { get; set; }
    /// <summary>Credit deducted from what the invoice expects.</summary>
    public decimal CreditApplied { get; set; }
    /// <summary>Wallet balance deducted from what the invoice expects.</summary>
    public decimal WalletApplied { get; set; }
    /// <summary>The amount expected when the payment was requested. Null on payments that predate this column.</summary>
    public decimal? ExpectedAmount { get; set; }
    public string CurrencyCode { get; set; } = "BDT";
}
