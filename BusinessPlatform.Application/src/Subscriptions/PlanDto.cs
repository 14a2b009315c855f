/*
 * Holds a plan's prices per billing period and licence type, its usage limits, trial length,
 * display flags and feature list as one immutable positional record with no behaviour of its own.
 */
namespace BusinessPlatform.Application.Subscriptions;

using BusinessPlatform.Domain.Enums;

/// <summary>
/// Every parameter after Features is optional, so a caller passing only the first eighteen gets
/// zero prices, bonus months and included SMS, a null SmsRatePerSms, and one of each branch,
/// counter, warehouse and device limit, except DesktopDevices, which defaults to two.
/// </summary>
public sealed record PlanDto(
    Guid Id,
    string Code,
    string Name,
    string Description,
    decimal PriceMonthly,
    decimal PriceYearly,
    string CurrencyCode,
    YearlyDiscountType YearlyDiscountType,
    decimal YearlyDiscountValue,
    int MaxBusinesses,
    int MaxUsers,
    int MaxDevices,
    int TrialDays,
    int DisplayOrder,
    bool IsActive,
    bool IsPublic,
    bool IsPopular,
    IReadOnlyList<string> Features,
    int SmsIncludedMonthly = 0,
    decimal? SmsRatePerSms = null,
    decimal PriceQuarterly = 0,
    decimal PriceHalfYearly = 0,
    int MaxBranches = 1,
    int MaxCounters = 1,
    int MaxWarehouses = 1,
    decimal PriceDesktopLifetime = 0,
    decimal PriceDesktopCloudYearly = 0,
    decimal PriceDesktopLifetimeList = 0,
    int DesktopDevices = 2,
    decimal PriceMobileLifetime = 0,
    decimal PriceMobileLifetimeList = 0,
    int MobileDevices = 1,
    decimal PriceComboLifetime = 0,
    decimal PriceComboLifetimeList = 0,
    int SubscriptionDesktopDevices = 1,
    int SubscriptionMobileDevices = 1,
    int BonusMonthsQuarterly = 0,
    int BonusMonthsHalfYearly = 0,
    int BonusMonthsYearly = 0);
