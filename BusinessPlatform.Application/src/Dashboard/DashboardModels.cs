using System;

namespace BusinessPlatform.Application.Dashboard;

/// <summary>
/// An inclusive date range: "this month" is From..To, full stop.
/// </summary>
public readonly record struct DashboardPeriod(DateOnly From, DateOnly To)
{
    /// <summary>
    /// A month with <paramref name="day"/> in it runs from its first day to
    /// that day — a *partial* month.
    /// </summary>
    public static DashboardPeriod MonthOf(DateOnly day) => new(
        new DateOnly(day.Year, day.Month, 1),
        day);
}

/// <summary>
/// The signed-in user's own numbers.
/// </summary>
public sealed record MyPerformance(
    decimal SalesToday,
    int BillsToday,
    decimal SalesThisMonth,
    int BillsThisMonth,
    decimal Collected,
    decimal Due,
    decimal AverageBill);

/// <summary>
/// Today, for any role. A null field means the figure is not available to
/// the caller — the UI draws an em-dash, not a zero.
/// </summary>
public sealed record TodaySnapshot(
    decimal? Sales,
    int? SalesCount,
    decimal? Collected,
    decimal? PaidOut,
    decimal? Expense,
    decimal? NetProfit = null);

/// <summary>Sales, profit and expense for one period.</summary>
public sealed record PeriodFigures(
    DateOnly From,
    DateOnly To,
    decimal Sales,
    decimal Profit,
    decimal Expense);

/// <summary>
/// This month so far against last month so far, last month in full and the
/// same month last year so far. Without the "so far" pairs a partial current
/// month would always look like a collapse.
/// </summary>
public sealed record MonthCompare(
    PeriodFigures ThisMonth,
    PeriodFigures LastMonthSoFar,
    PeriodFigures LastMonthFull,
    PeriodFigures LastYearSoFar);
