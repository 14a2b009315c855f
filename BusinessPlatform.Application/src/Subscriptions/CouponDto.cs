using System;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// Read-side projection of a coupon for admin lists.
/// </summary>
public sealed record CouponDto(
    Guid                   Id,
    string                 Code,
    string?                Description,
    CouponType             Type,
    decimal                Value,
    decimal?               MaxDiscountAmount,
    decimal?               MinPurchaseAmount,
    BillingCycle?          AppliesToCycle,
    Guid?                  AppliesToPlanId,
    string?                AppliesToPlanName,
    int?                   MaxRedemptions,
    int?                   PerUserLimit,
    DateTimeOffset?        ValidFromUtc,
    DateTimeOffset?        ValidUntilUtc,
    bool                   IsActive,
    bool                   IsPublic,
    bool                   AutoApply,
    int                    TimesRedeemed,
    CouponScope            AppliesTo = CouponScope.Plans);
