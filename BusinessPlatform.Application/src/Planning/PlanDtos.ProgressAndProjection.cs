/*
 * Immutable positional records with value equality that carry plan progress, projection, per-day
 * and per-week figures; nullable members let a figure be absent instead of zero.
 */
using System;

namespace BusinessPlatform.Application.Planning;

public sealed record PlanProgressDto(
    decimal? SalesPercent,
    decimal? ProfitPercent,
    decimal ExpectedSalesByNow,
    string Pace,
    decimal NeedPerOpenDay,
    decimal NeedToday,
    decimal RemainingSales);

public sealed record PlanProjectionDto(
    decimal ProjectedSales,
    decimal ProjectedNetProfit,
    decimal? ProjectedProfitPercent,
    decimal PaceFactor,
    string Method);

/// <summary>
/// Target and CumulativeTarget are always set, but Actual, Projected and CumulativeActual are
/// nullable, so a day can hold a target without an actual value.
/// </summary>
public sealed record PlanDayDto(
    DateOnly Date,
    bool Open,
    decimal Target,
    decimal? Actual,
    decimal? Projected,
    decimal CumulativeTarget,
    decimal? CumulativeActual);

public sealed record PlanWeekDto(
    int Week,
    DateOnly From,
    DateOnly To,
    int OpenDays,
    decimal Target,
    decimal Actual,
    bool Done);
