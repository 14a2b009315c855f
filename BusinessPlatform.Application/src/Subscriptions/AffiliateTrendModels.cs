using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>One day's worth of click + conversion counts for the affiliate trend chart.</summary>
public sealed record AffiliateTrendPointDto(
    DateOnly Day,
    int Clicks,
    int Signups,
    decimal Earnings);

/// <summary>The partner's own <see cref="AffiliateDto"/> plus their terms and codes, in one bundle.</summary>
public sealed record AffiliateMeDto(
    AffiliateDto Profile,
    AffiliateProgramSettingsDto Terms,
    AffiliateBalanceDto Balance,
    AffiliateStatsDto Stats,
    IReadOnlyList<AffiliateCodeDto> Codes);

/// <summary>One promo code attributed to an affiliate.</summary>
public sealed record AffiliateCodeDto(
    Guid CouponId,
    string Code,
    string? Description,
    CouponType Type,
    decimal Value,
    BillingCycle? AppliesToCycle,
    bool IsActive,
    DateTimeOffset? ValidUntilUtc,
    int TimesRedeemed,
    DateTimeOffset CreatedAtUtc);
