using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// One tenant's "what day is it" policy. Days off are **data**, not a calendar: the weekly
/// off, plus any dated holiday / company off, which are operative single dates in
/// <c>hr.scheduleRestriction</c> and never tied to the weekday. The weekly off defaults to Friday when
/// the tenant has never saved one (<see cref="DefaultWeeklyOff"/>).
///
/// The stored shape is a comma-separated list of <see cref="DayOfWeek"/> numbers (0 = Sunday) in
/// <c>BusinessSetting</c> under <see cref="WeeklyOffKey"/>.
/// </summary>
public static class BusinessCalendar
{
    /// <summary>The tenant-level setting that holds the weekly off.</summary>
    public const string WeeklyOffKey = "hr.weeklyOffDays";

    /// <summary>Friday is the default the moment a store exists, before its owner writes anything.</summary>
    public static readonly DayOfWeek[] DefaultWeeklyOff = [DayOfWeek.Friday];

    /// <summary>Parses the stored shape. <paramref name="present"/> distinguishes "never saved"
    /// (→ the default) from a deliberately-saved empty list (→ no weekly off at all).</summary>
    public static IReadOnlyList<DayOfWeek> Parse(string? stored, bool present)
    {
        // A missing row or a null value both mean "never saved", so the default applies; an empty
        // string is a saved list and yields no weekly off.
        if (!present || stored is null) return DefaultWeeklyOff;
        // Blank, non-numeric or out-of-range parts are silently dropped, and duplicates collapse,
        // so "5, 5,9,x" reads as Friday alone.
        return stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(p => int.TryParse(p, out var d) && d is >= 0 and <= 6 ? (DayOfWeek?)d : null)
            .Where(d => d.HasValue).Select(d => d!.Value).Distinct().OrderBy(d => d).ToList();
    }

    /// <summary>Serialises back to the stored shape (weekday numbers, sorted).</summary>
    public static string Format(IEnumerable<DayOfWeek> days)
        => string.Join(',', days.Distinct().OrderBy(d => d).Select(d => (int)d));

    /// <summary>The tenant's effective weekly off, from its settings row.</summary>
    public static async Task<IReadOnlyList<DayOfWeek>> WeeklyOffAsync(AppDbContext db, CancellationToken ct)
    {
        // Only the value is projected so a missing row (null) can be told apart from a row holding
        // an empty value.
        var stored = await db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == WeeklyOffKey)
            .Select(s => new { Value = s.Value })
            .FirstOrDefaultAsync(ct);
        return Parse(stored?.Value, present: stored is not null);
    }

    /// <summary>
    /// Refuses a weekly off that closes every day of the week — a shift has to fit *somewhere*.
    /// <c>null</c> when it is acceptable.
    /// </summary>
    public static string? Validate(IReadOnlyCollection<DayOfWeek> days)
        => days.Distinct().Count() >= 7 ? "At least one day of the week must be open." : null;

    /// <summary>
    /// The first day of the tenant's working week: the first open day, searching from Saturday, whose
    /// previous day is a weekly off. Saturday when there is no such day.
    /// </summary>
    public static DayOfWeek WeekStart(IReadOnlyCollection<DayOfWeek> weeklyOff)
    {
        // Checking all seven days starting at Saturday means that with Friday off the answer is
        // Saturday, and with Thursday and Friday off it is still Saturday.
        for (var i = 0; i < 7; i++)
        {
            var start = (DayOfWeek)((6 + i) % 7);
            // Adding 6 mod 7 steps back one day without going negative: Sunday (0) gives Saturday
            // (6).
            var prev = (DayOfWeek)(((int)start + 6) % 7);
            if (!weeklyOff.Contains(start) && weeklyOff.Contains(prev)) return start;
        }
        // Reached when there is no weekly off, or when every day is off, which Validate refuses.
        return DayOfWeek.Saturday;
    }

    /// <summary>
    /// The closed report period containing <paramref name="anchor"/>: the calendar day, that
    /// day's week as the tenant's weeks run, the month, the half-year, or the year. Dates are operative
    /// (the piece contributes *to* its date), so there is no timezone here. Returns null for a
    /// period this does not know.
    /// </summary>
    public static readonly string[] Periods = ["day", "week", "month", "halfYear", "year"];

    public static (DateOnly From, DateOnly To)? Period(string period, DateOnly anchor, DayOfWeek weekStart)
    {
        switch (period)
        {
            case "day":
                return (anchor, anchor);
            case "week":
            {
                // Adding 7 before the modulo keeps the count non-negative: a Monday anchor (1)
                // with a Saturday start (6) goes back 2 days.
                var back = ((int)anchor.DayOfWeek - (int)weekStart + 7) % 7;
                var from = anchor.AddDays(-back);
                return (from, from.AddDays(6));
            }
            case "month":
            {
                var from = new DateOnly(anchor.Year, anchor.Month, 1);
                // Stepping to the next month's first day and back one day gives the true last day,
                // such as 29 February in a leap year.
                return (from, from.AddMonths(1).AddDays(-1));
            }
            case "halfYear":
            {
                // Months 1 to 6 fall in the half starting in January and the rest in the half
                // starting in July.
                var from = new DateOnly(anchor.Year, anchor.Month <= 6 ? 1 : 7, 1);
                return (from, from.AddMonths(6).AddDays(-1));
            }
            case "year":
                return (new DateOnly(anchor.Year, 1, 1), new DateOnly(anchor.Year, 12, 31));
        }
        // An unknown name, including a different letter case, gives null rather than a default
        // period.
        return null;
    }
}
