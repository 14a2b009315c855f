/*
 * Carries one desktop payment as an immutable record: its license link, purpose, verification
 * status, amount, customer details and review outcome.
 */
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// The trailing parameters have defaults, so callers may omit them: Product becomes "desktop",
/// DiscountAmount and CloudMonths become zero, and the refund and coupon fields become null or
/// false.
/// </summary>
public sealed record DesktopPaymentDto(
    Guid Id,
    Guid? LicenseId,
    string? LicenseCustomer,
    DesktopPaymentPurpose Purpose,
    PaymentVerificationStatus Status,
    string Method, string MethodLabel,
    decimal Amount, string CurrencyCode,
    string Reference, string? SenderNumber, string? Note,
    string? PlanCode, bool WithCloudSync,
    string CustomerName, string CustomerPhone, string? CustomerEmail,
    DateTimeOffset SubmittedAtUtc, DateTimeOffset? ReviewedAtUtc, string? RejectionReason,
    bool IsComplimentary,
    string Product = "desktop",
    Guid? RefundsPaymentId = null,
    string? RefundReason = null,
    bool IsRefunded = false,
    string? CouponCode = null,
    decimal DiscountAmount = 0m,
    int CloudMonths = 0);
