/*
 * Immutable records carry SMS cost, pricing, outstanding counts and balance figures, with two
 * profit breakdowns nested in SmsEconomicsDto: one for the month and one for the last 180 days.
 */
namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// The five nullable members can be left without a value, unlike the other members.
/// </summary>
public sealed record SmsEconomicsDto(
    decimal CostNonMasking,
    decimal CostMasking,
    decimal GatewayFeePercent,
    bool MaskingInUse,
    decimal CostPerSms,
    decimal LandedCostPerSms,
    decimal SellRate,
    decimal MarginPerSms,
    int IncludedOutstanding,
    int PurchasedOutstanding,
    int OwedSms,
    int MonthlyPlanGrant,
    int? BalanceCoversSms,
    int? ShortfallSms,
    decimal? RechargeNeeded,
    decimal AvgDailySms,
    int? BalanceDays,
    SmsPnlDto Month,
    SmsPnlDto Last180Days);

/// <summary>
/// Value equality compares all six fields.
/// </summary>
public sealed record SmsPnlDto(
    decimal TopUpRevenue,
    int CustomerSms,
    decimal CustomerCost,
    int PlatformSms,
    decimal PlatformCost,
    decimal Profit);
