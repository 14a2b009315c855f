/*
 * Two immutable records carry payment data: one describes a submitted subscription payment with
 * its review outcome, the other holds the platform's receiving number, QR image link and
 * instructions.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// Callers may omit the trailing coupon, amount and display fields; the three applied amounts then
/// default to zero, not null.
/// </summary>
public sealed record SubscriptionPaymentDto(
    Guid Id,
    Guid SubscriptionId,
    Guid PlanId,
    string PlanName,
    BillingCycle BillingCycle,
    decimal Amount,
    string CurrencyCode,
    SubscriptionPaymentProvider Provider,
    string? SenderMsisdn,
    string? TrxId,
    string? ScreenshotUrl,
    string? Note,
    PaymentVerificationStatus Status,
    DateTimeOffset SubmittedAtUtc,
    Guid? ReviewedByUserId,
    DateTimeOffset? ReviewedAtUtc,
    string? RejectionReason,
    Guid OwnerUserId,
    string? CouponCode = null,
    decimal DiscountAmount = 0,
    decimal WalletApplied = 0,
    decimal CreditApplied = 0,
    string? OwnerName = null,
    string? OwnerEmail = null,
    string? BusinessNames = null,
    string? ReviewedByName = null,
    string? MethodKey = null,
    string? MethodLabel = null);

/// <summary>
/// Only InstructionsBn has a default, so the other three must be passed, though each may be null.
/// </summary>
public sealed record PlatformPaymentInfoDto(
    string? BkashNumber,
    string? QrImageUrl,
    string? Instructions,
    string? InstructionsBn = null);
