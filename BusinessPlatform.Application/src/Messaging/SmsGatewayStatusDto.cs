/*
 * A sealed, immutable record that gathers the SMS gateway's settings, balances, usage totals,
 * pending top-ups and expired-credit counts into one value.
 */
namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// The last four parameters have defaults, so callers may omit them: the built-in tier string, zero
/// expiries and a null Economics.
/// </summary>
public sealed record SmsGatewayStatusDto(
    string Provider,
    bool Configured,
    string? SenderId,
    bool DryRun,
    decimal? ProviderBalance,
    decimal DefaultRate,
    string CurrencyCode,
    int LowBalanceThreshold,
    int MinTopUpCredits,
    int PurchaseValidityDays,
    SmsUsageDto Today,
    SmsUsageDto ThisMonth,
    int PendingTopUps,
    IReadOnlyList<SmsDailyPointDto> Daily,
    IReadOnlyList<SmsAccountUsageDto> TopBusinesses,
    int OutstandingCredits,
    // The configured tiered-validity map (e.g. "1000:60,...") in force.
    string PurchaseValidityTiers = "1000:60,5000:90,10000:180,25000:365",
    // Credits that lapsed unused.
    int ExpiredThisMonth = 0,
    int ExpiredAllTime = 0,
    SmsEconomicsDto? Economics = null);
