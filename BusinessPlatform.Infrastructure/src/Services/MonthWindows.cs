using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The month-over-month date ranges shared by the dashboard summary and its per-user base
/// history — defined once so the two same-shape queries can't drift on which day belongs to
/// which window (this request's `asOf` day is the latest day of `This*`).
/// </summary>
internal readonly record struct MonthWindows(DateOnly ThisFrom, DateOnly ThisTo,
    DateOnly LastFrom, DateOnly LastSoFarTo, DateOnly LastTo, DateOnly YearAgoFrom, DateOnly YearAgoTo)
{
    public static MonthWindows For(DateOnly asOf)
    {
        var thisMonthStart = new DateOnly(asOf.Year, asOf.Month, 1);
        var lastMonthStart = thisMonthStart.AddMonths(-1);
        var lastMonthEnd = thisMonthStart.AddDays(-1);
        // Clamps to last month's length; asOf 31 March gives 29 February in a leap year.
        var lastSameDay = new DateOnly(lastMonthStart.Year, lastMonthStart.Month,
            Math.Min(asOf.Day, lastMonthEnd.Day));
        var yearAgoStart = thisMonthStart.AddYears(-1);
        // Year-ago month length is computed separately since February differs between years.
        var yagoDim = DateTime.DaysInMonth(yearAgoStart.Year, yearAgoStart.Month);
        // asOf 29 February 2024 gives YearAgoTo 28 February 2023.
        var yearAgoSameDay = new DateOnly(yearAgoStart.Year, yearAgoStart.Month, Math.Min(asOf.Day, yagoDim));
        // LastSoFarTo bounds a same-days-so-far comparison, while LastTo covers the full previous
        // month.
        return new MonthWindows(thisMonthStart, asOf, lastMonthStart, lastSameDay, lastMonthEnd,
            yearAgoStart, yearAgoSameDay);
    }
}
