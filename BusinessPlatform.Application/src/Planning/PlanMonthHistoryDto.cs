/*
 * Holds a month label with sales and net profit; target profit and profit percent may be null.
 */
namespace BusinessPlatform.Application.Planning;

public sealed record PlanMonthHistoryDto(
    string Month,
    decimal Sales,
    decimal NetProfit,
    decimal? TargetProfit,
    decimal? ProfitPercent);
