/*
 * Immutable positional records that carry affiliate referral and commission data, with their
 * status enums, and hold no logic of their own.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

public sealed record AffiliateReferralDto(
    Guid Id,
    Guid AffiliateId,
    Guid ReferredUserId,
    string? ReferredEmail,
    string Code,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ConvertedAtUtc,
    SubscriptionStatus? SubscriptionStatus,
    string? PlanName,
    decimal EarnedFromReferral);

/// <summary>
/// DesktopLicensePaymentId defaults to null, so constructor calls may omit it; an optional
/// parameter must stay after all required ones.
/// </summary>
public sealed record AffiliateCommissionDto(
    Guid Id,
    Guid AffiliateId,
    string AffiliateName,
    Guid? SubscriptionPaymentId,
    Guid? CustomerUserId,
    string? CustomerEmail,
    decimal BaseAmount,
    decimal Percent,
    decimal Amount,
    string CurrencyCode,
    CommissionStatus Status,
    DateTimeOffset MaturesAtUtc,
    bool IsMatured,
    DateTimeOffset CreatedAtUtc,
    Guid? DesktopLicensePaymentId = null);
