/*
 * Groups the settings of a subscription plan into one immutable positional record. It holds names
 * and text, monthly and yearly prices with a currency, usage limits, trial and display settings,
 * and optional extras such as yearly discounts, features, SMS terms, other billing periods,
 * lifetime prices and bonus months.
 */
namespace BusinessPlatform.Application.Subscriptions;

using BusinessPlatform.Domain.Enums;

/// <summary>
/// The first thirteen parameters are required, and the rest default to false, None, zero or null,
/// so callers can leave them out. Record equality compares values, but Features is compared by list
/// reference rather than by its contents.
/// </summary>
public sealed record UpsertPlanInput(
    string Code,
    string Name,
    string Description,
    decimal PriceMonthly,
    decimal PriceYearly,
    string CurrencyCode,
    int MaxBusinesses,
    int MaxUsers,
    int MaxDevices,
    int TrialDays,
    int DisplayOrder,
    bool IsActive,
    bool IsPublic,
    bool IsPopular = false,
    YearlyDiscountType YearlyDiscountType = YearlyDiscountType.None,
    decimal YearlyDiscountValue = 0m,
    IReadOnlyList<string>? Features = null,
    int SmsIncludedMonthly = 0,
    decimal? SmsRatePerSms = null,
    decimal? PriceQuarterly = null,
    decimal? PriceHalfYearly = null,
    int? MaxBranches = null,
    int? MaxCounters = null,
    int? MaxWarehouses = null,
    decimal? PriceDesktopLifetime = null,
    decimal? PriceDesktopCloudYearly = null,
    decimal? PriceDesktopLifetimeList = null,
    int? DesktopDevices = null,
    decimal? PriceMobileLifetime = null,
    decimal? PriceMobileLifetimeList = null,
    int? MobileDevices = null,
    decimal? PriceComboLifetime = null,
    decimal? PriceComboLifetimeList = null,
    int? SubscriptionDesktopDevices = null,
    int? SubscriptionMobileDevices = null,
    int? BonusMonthsQuarterly = null,
    int? BonusMonthsHalfYearly = null,
    int? BonusMonthsYearly = null);
