/*
 * Two immutable coupon records: one carries every editable coupon field as input, and a narrower
 * one exposes a coupon publicly.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// Callers that omit the last three arguments get a coupon that is not public, not auto-applied,
/// and scoped to plans.
/// </summary>
public sealed record UpsertCouponInput(
    string Code,
    string? Description,
    CouponType Type,
    decimal Value,
    decimal? MaxDiscountAmount,
    decimal? MinPurchaseAmount,
    BillingCycle? AppliesToCycle,
    Guid? AppliesToPlanId,
    int? MaxRedemptions,
    int? PerUserLimit,
    DateTimeOffset? ValidFromUtc,
    DateTimeOffset? ValidUntilUtc,
    bool IsActive,
    bool IsPublic = false,
    bool AutoApply = false,
    CouponScope AppliesTo = CouponScope.Plans);

/// <summary>
/// Leaves out redemption limits, start date and the active and public flags, but adds the plan name
/// beside the plan id.
/// </summary>
public sealed record PublicCouponDto(
    string Code,
    string? Description,
    CouponType Type,
    decimal Value,
    decimal? MaxDiscountAmount,
    decimal? MinPurchaseAmount,
    BillingCycle? AppliesToCycle,
    Guid? AppliesToPlanId,
    string? AppliesToPlanName,
    DateTimeOffset? ValidUntilUtc,
    bool AutoApply,
    CouponScope AppliesTo = CouponScope.Plans);
