using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Subscriptions;

/// <summary>
/// An account that refers other people and earns commission from what those people pay.
///
/// UserId is optional on purpose: an application takes a name, an email and a phone, so a person
/// without an account can apply. An application alone grants nothing - the operator approves it first.
/// </summary>
public class Affiliate : AuditableEntity
{
    /// <summary>
    /// Null for an applicant without an account.
    /// </summary>
    public Guid? UserId { get; set; }
    public string? Name { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Note { get; set; }

    /// <summary>
    /// Only an approved status should earn commission. ApprovedAtUtc and ApprovedByUserId record
    /// who approved it.
    /// </summary>
    public AffiliateStatus Status { get; set; }
    public DateTimeOffset? ApprovedAtUtc { get; set; }
    public Guid? ApprovedByUserId { get; set; }
    /// <summary>Written when an affiliate is suspended, so support does not have to ask why.</summary>
    public string? StatusReason { get; set; }

    /// <summary>The affiliate's commission rate, in percent.</summary>
    public decimal CommissionPercent { get; set; }
    /// <summary>
    /// A per-affiliate override of the recurring cut. Null keeps the platform default.
    /// </summary>
    public decimal? RecurringCommissionPercent { get; set; }
    /// <summary>False switches recurring commission off for this affiliate.</summary>
    public bool RecurringCommission { get; set; } = true;
    /// <summary>
    /// The floor a withdrawal must clear. Null keeps the platform default.
    /// </summary>
    public decimal? MinPayoutAmount { get; set; }

    /// <summary>
    /// Default payout destination. Each payout copies these fields when requested, so later edits
    /// affect only new requests.
    /// </summary>
    public PayoutMethod PayoutMethod { get; set; }
    public string? PayoutAccountNumber { get; set; }
    public string? PayoutAccountName { get; set; }
    /// <summary>Only meaningful for a bank payout.</summary>
    public string? PayoutBankName { get; set; }

    public ICollection<AffiliateReferral> Referrals { get; set; } = new List<AffiliateReferral>();
    public ICollection<AffiliateCommission> Commissions { get; set; } = new List<AffiliateCommission>();
    public ICollection<AffiliatePayout> Payouts { get; set; } = new List<AffiliatePayout>();
}

/// <summary>
/// A person on this platform referred by an affiliate.
/// </summary>
public class AffiliateReferral : AuditableEntity
{
    /// <summary>
    /// A referral belongs to exactly one affiliate.
    /// </summary>
    public Guid AffiliateId { get; set; }
    public Affiliate Affiliate { get; set; } = null!;

    /// <summary>
    /// The person referred, who is expected to be referred once.
    /// </summary>
    public Guid ReferredUserId { get; set; }
    /// <summary>Denormalised from Auth so support can see who a referral is without a round trip.</summary>
    public string? ReferredEmail { get; set; }

    /// <summary>The affiliate's code the referral came through.</summary>
    public string Code { get; set; } = null!;
    /// <summary>
    /// The coupon used at sign-up, if any. It may be the affiliate's own coupon.
    /// </summary>
    public Guid? CouponId { get; set; }

    /// <summary>Set on the first commission this referral earns, not at registration.</summary>
    public DateTimeOffset? ConvertedAtUtc { get; set; }
}

/// <summary>
/// Commission owed to an affiliate on one payment.
///
/// The rate and amount are recorded here, not read off the Affiliate/Coupon at payout time, because both can
/// change after the fact - what was earned is what was earned.
/// </summary>
public class AffiliateCommission : AuditableEntity
{
    /// <summary>
    /// Exactly one of SubscriptionPaymentId or DesktopLicensePaymentId is expected to be set.
    /// </summary>
    public Guid AffiliateId { get; set; }
    public Affiliate Affiliate { get; set; } = null!;
    /// <summary>
    /// Null when the commission is not traced to a recorded referral.
    /// </summary>
    public Guid? ReferralId { get; set; }

    public Guid? SubscriptionPaymentId { get; set; }
    public SubscriptionPayment? SubscriptionPayment { get; set; }

    /// <summary>
    /// The desktop license sale this commission is on, instead of <see cref="SubscriptionPaymentId"/>.
    /// Null for subscription commission.
    /// </summary>
    public Guid? DesktopLicensePaymentId { get; set; }

    /// <summary>The tenant owner, for desktop commission. Null for subscription commission.</summary>
    public Guid? CustomerUserId { get; set; }

    /// <summary>The amount the commission is computed on.</summary>
    public decimal BaseAmount { get; set; }
    /// <summary>
    /// Percent is the rate in effect when earned. For example, base 1000 at 10% gives Amount 100.
    /// </summary>
    public decimal Percent { get; set; }
    public decimal Amount { get; set; }
    public string CurrencyCode { get; set; } = "BDT";

    /// <summary>
    /// Moves through its lifecycle independently. A payout draws only on matured commission.
    /// </summary>
    public CommissionStatus Status { get; set; }
    /// <summary>When the commission becomes available to the affiliate.</summary>
    public DateTimeOffset MaturesAtUtc { get; set; }
}

/// <summary>A request for money to be paid out to an affiliate.</summary>
public class AffiliatePayout : AuditableEntity
{
    /// <summary>
    /// The payout draws on this affiliate's matured commission. MinPayoutAmount sets the floor for
    /// each request.
    /// </summary>
    public Guid AffiliateId { get; set; }
    public Affiliate Affiliate { get; set; } = null!;

    /// <summary>
    /// Must clear the affiliate's MinPayoutAmount, or the platform default when that is null.
    /// </summary>
    public decimal Amount { get; set; }
    public string CurrencyCode { get; set; } = "BDT";

    /// <summary>Copied from the Affiliate at request time, so an affiliate changing their number does not silently redirect a payout already asked for.</summary>
    public PayoutMethod Method { get; set; }
    public string? AccountNumber { get; set; }
    public string? AccountName { get; set; }
    public string? BankName { get; set; }

    /// <summary>
    /// ProcessedBy, ProcessedAt, TrxId and RejectionReason are filled when the status leaves the
    /// requested state.
    /// </summary>
    public PayoutStatus Status { get; set; }
    public DateTimeOffset RequestedAtUtc { get; set; }
    public Guid? ProcessedByUserId { get; set; }
    public DateTimeOffset? ProcessedAtUtc { get; set; }
    public string? TrxId { get; set; }
    public string? Note { get; set; }
    public string? RejectionReason { get; set; }

    /// <summary>
    /// The subscription payment this payout is tied to. Null means this is a normal payout request.
    /// </summary>
    public Guid? SubscriptionPaymentId { get; set; }
}

/// <summary>Link clicks per affiliate per day - a counter, not a log.</summary>
public class AffiliateClickDaily : EntityBase
{
    /// <summary>
    /// One row per affiliate and day. Clicks accumulate on that row rather than adding a row per
    /// click.
    /// </summary>
    public Guid AffiliateId { get; set; }
    public DateOnly Day { get; set; }
    public int Clicks { get; set; }
}
