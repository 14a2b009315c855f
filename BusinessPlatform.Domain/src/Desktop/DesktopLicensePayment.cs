/*
 * Records one payment submitted for a desktop product, optionally tied to a licence, with its
 * purpose, verification status, method, amount and currency. It also carries plan and cloud-sync
 * options, refund links, customer and device details, coupon discount, attribution JSON and review
 * stamps. A payment can exist before any licence is tied to it, because LicenseId is nullable.
 */
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
namespace BusinessPlatform.Domain.Desktop;

public class DesktopLicensePayment : AuditableEntity
{
    public Guid? LicenseId { get; set; }
    public DesktopLicense? License { get; set; }

    public DesktopPaymentPurpose Purpose { get; set; }
    public PaymentVerificationStatus Status { get; set; }
    /// <summary>
    /// The default is desktop. DesktopProducts.Of derives desktop, mobile or combo from device
    /// counts.
    /// </summary>
    public string Product { get; set; } = DesktopProducts.Desktop;

    public string Method { get; set; } = default!;
    public string? MethodLabel { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// CurrencyCode defaults to BDT.
    /// </summary>
    public string CurrencyCode { get; set; } = "BDT";
    public bool IsComplimentary { get; set; }
    public string? Reference { get; set; }
    public string? SenderNumber { get; set; }
    public string? Note { get; set; }

    public string? PlanCode { get; set; }
    public bool WithCloudSync { get; set; }
    public int CloudMonths { get; set; }
    public DateTimeOffset? CloudExtendedFromUtc { get; set; }

    /// <summary>
    /// RefundsPaymentId holds the id of another payment that this one refunds, and it stays null
    /// for ordinary payments.
    /// </summary>
    public Guid? RefundsPaymentId { get; set; }
    public string? RefundReason { get; set; }

    public string? CustomerName { get; set; }
    public string? CustomerPhone { get; set; }
    public string? CustomerEmail { get; set; }
    public string? DeviceId { get; set; }
    public string? FingerprintHash { get; set; }
    public string? ClaimSecretHash { get; set; }

    public string? CouponCode { get; set; }
    /// <summary>
    /// DiscountAmount is a non-nullable decimal that is 0 when no coupon applies, while the code
    /// and label stay null.
    /// </summary>
    public decimal DiscountAmount { get; set; }
    public string? DiscountLabel { get; set; }

    public string? AttributionJson { get; set; }

    /// <summary>
    /// SubmittedAtUtc is always set, while the review fields stay null until someone reviews the
    /// payment.
    /// </summary>
    public DateTimeOffset SubmittedAtUtc { get; set; }
    public Guid? ReviewedByUserId { get; set; }
    public DateTimeOffset? ReviewedAtUtc { get; set; }
    public string? RejectionReason { get; set; }
}
