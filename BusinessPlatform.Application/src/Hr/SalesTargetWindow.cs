using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Hr;

/// <summary>Window arithmetic for sales targets, kept in one place so every caller
/// agrees on what "this quarter" means.</summary>
public static class SalesTargetWindow
{
    /// <summary>Inclusive [start, end] for a period containing <paramref name="anchor"/> —
    /// the current period when anchoring on today. Monthly = the calendar month;
    /// quarterly / half-yearly / yearly align to the tenant's fiscal-year start month, so a
    /// quarter's boundaries stay correct across December → January. Deterministic over the
    /// DateOnly value itself, so a backdated invoice always lands in the right window.</summary>
    public static (DateOnly Start, DateOnly End) For(
        SalesTargetPeriod period, DateOnly anchor, int fiscalYearStartMonth)
    {
        // Out-of-range months fall back to January.
        var fyStart = fiscalYearStartMonth is >= 1 and <= 12 ? fiscalYearStartMonth : 1;

        if (period == SalesTargetPeriod.Monthly)
        {
            var start = new DateOnly(anchor.Year, anchor.Month, 1);
            return (start, start.AddMonths(1).AddDays(-1));
        }

        // Month distance from the fiscal-year start, wrapped into 0..11; the +12 handles negative
        // remainders. With fiscal start 7 and a February anchor: (2-7)%12 = -5, so the result is
        // 7.
        var monthsIn = ((anchor.Month - fyStart) % 12 + 12) % 12;
        var size = period == SalesTargetPeriod.Quarterly ? 3
                 : period == SalesTargetPeriod.HalfYearly ? 6
                 : 12;
        // Rounds down to the period boundary, e.g. monthsIn 7 with quarters gives offset 6.
        var offset = monthsIn - monthsIn % size;
        var anchorFirst = new DateOnly(anchor.Year, anchor.Month, 1);
        // Stepping back to the fiscal-year start and then forward keeps the year rollover correct.
        var periodStart = anchorFirst.AddMonths(-monthsIn).AddMonths(offset);
        return (periodStart, periodStart.AddMonths(size).AddDays(-1));
    }
}
