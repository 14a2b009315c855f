/*
 * Immutable records that carry platform cost entries in and out of the application layer, plus
 * shapes for a summary that pairs overall totals with per-month and per-category breakdowns.
 */
using BusinessPlatform.Domain.Subscriptions;

namespace BusinessPlatform.Application.Subscriptions;

public sealed record PlatformCostDto(
    Guid Id,
    DateOnly Date,
    PlatformCostCategory Category,
    string Description,
    decimal Amount);

/// <summary>
/// Same fields as PlatformCostDto except Id, so callers supply entry data without an identifier.
/// </summary>
public sealed record PlatformCostInput(
    DateOnly Date,
    PlatformCostCategory Category,
    string Description,
    decimal Amount);

public sealed record PlatformCostMonthDto(int Year, int Month, decimal Costs);

public sealed record PlatformCostCategoryDto(PlatformCostCategory Category, decimal Amount);

public sealed record PlatformCostSummaryDto(
    int Months,
    decimal Costs,
    decimal NetAfterCommission,
    decimal NetProfit,
    IReadOnlyList<PlatformCostMonthDto> Series,
    IReadOnlyList<PlatformCostCategoryDto> ByCategory);
