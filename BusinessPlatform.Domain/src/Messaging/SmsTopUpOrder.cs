using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Messaging;

/// <summary>
/// One SMS credit-pack top-up pending platform verification (Tools → SMS
/// packages). OwnerUserId is the AEGIS user account, not either side's booking
/// code — a single person can hold several codes across tenants (buyer +
/// merchant of the SAME shared WhatsApp number) but buys against one SMS
/// balance, which lives on Aegis (tenantless, IPlatformIdentityService). Don't
/// "fix" this to a code — that breaks the whole point of it.
/// </summary>
public class SmsTopUpOrder : AuditableEntity
{
    /// <summary>
    /// Aegis user whose wallet is credited once this top-up is verified.
    /// </summary>
    public Guid OwnerUserId { get; set; }
    /// <summary>
    /// Credits bought; with RatePerSms this gives Amount, for example 1,000 credits at 0.35 makes
    /// 350 BDT.
    /// </summary>
    public int Credits { get; set; }
    /// <summary>
    /// Price of one SMS credit in CurrencyCode.
    /// </summary>
    public decimal RatePerSms { get; set; }
    /// <summary>
    /// Amount to be paid; the reviewer checks it against the payment.
    /// </summary>
    public decimal Amount { get; set; }
    /// <summary>
    /// Defaults to BDT.
    /// </summary>
    public string CurrencyCode { get; set; } = "BDT";
    /// <summary>The number the top-up was sent from — required from a buyer (an
    /// operator's manual top-up may have none), and the sender
    /// may send SEVERAL wallet payments under this one reference (the old
    /// "exactly one payment per reference" rule was rejected).</summary>
    public string? SenderMsisdn { get; set; }
    /// <summary>Optional — not every wallet app captures a TRX ID on every
    /// transfer type; the audit tooling falls back to a
    /// screenshot or amount-only comparison when this is blank.</summary>
    public string? TrxId { get; set; }
    /// <summary>Payment screenshot, optional but no longer treated as required
    /// — the amount is entered manually, no automated extraction
    /// exists yet.</summary>
    public string? ScreenshotUrl { get; set; }
    /// <summary>
    /// Free-text note with the order.
    /// </summary>
    public string? Note { get; set; }
    /// <summary>
    /// Pending until a platform reviewer approves or rejects the top-up.
    /// </summary>
    public PaymentVerificationStatus Status { get; set; }
    /// <summary>
    /// When the customer submitted the top-up.
    /// </summary>
    public DateTimeOffset SubmittedAtUtc { get; set; }
    /// <summary>
    /// The reviewer; null while the order is pending.
    /// </summary>
    public Guid? ReviewedByUserId { get; set; }
    /// <summary>
    /// When the review took place.
    /// </summary>
    public DateTimeOffset? ReviewedAtUtc { get; set; }
    /// <summary>
    /// Reason for a rejection, shown to the customer.
    /// </summary>
    public string? RejectionReason { get; set; }
}
