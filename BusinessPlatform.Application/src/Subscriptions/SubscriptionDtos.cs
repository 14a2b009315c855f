/*
 * Immutable records that carry subscription data in and out of the application layer: a lifetime
 * license summary with device counts and cloud-sync status, a payment submission, and a plan
 * choice with its billing cycle.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

public sealed record LifetimeAccessDto(
    Guid LicenseId,
    string PlanCode,
    string PlanName,
    int Computers,
    int Phones,
    int ActiveComputers,
    int ActivePhones,
    bool CloudSyncActive,
    DateTimeOffset? CloudSyncUntilUtc,
    decimal CloudSyncYearlyPrice,
    string CurrencyCode);

/// <summary>
/// Only the first six values are required; the coupon, wallet amount and other trailing fields
/// default to null or zero, so callers can leave them out.
/// </summary>
public sealed record SubmitPaymentInput(
    Guid PlanId,
    BillingCycle BillingCycle,
    decimal Amount,
    string SenderMsisdn,
    string TrxId,
    string? ScreenshotUrl = null,
    string? Note = null,
    string? CouponCode = null,
    decimal WalletAmount = 0,
    string? MethodId = null);

public sealed record SelectPlanInput(Guid PlanId, BillingCycle BillingCycle);
