/*
 * Groups SMS pricing, balance and purchase-validity settings into one immutable input record.
 */
namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Omitted optional members default to 30 validity days, or to null otherwise.
/// </summary>
public sealed record SmsSettingsInput(decimal DefaultRate, int LowBalanceThreshold, int MinTopUpCredits,
    int PurchaseValidityDays = 30, string? PurchaseValidityTiers = null,
    decimal? CostNonMasking = null, decimal? CostMasking = null, decimal? GatewayFeePercent = null,
    bool? MaskingInUse = null);
