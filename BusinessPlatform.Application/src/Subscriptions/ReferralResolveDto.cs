using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>Result of resolving a referral code.</summary>
public sealed record ReferralResolveDto(
    bool Valid,
    string Code,
    string? AffiliateName,
    CouponType? DiscountType,
    decimal? DiscountValue,
    BillingCycle? AppliesToCycle);
