namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Canonical platform clock for report date math. Every "which month are we
/// in" / "which day did this happen on" decision is a calendar question and
/// is answered at one fixed offset, never at UTC or the server's own zone.
/// Day-difference math (AddDays and the like) is offset-invariant and does
/// not need this clock.
/// </summary>
internal static class PlatformClock
{
    /// <summary>Fixed offset used for all calendar decisions.</summary>
    public static readonly TimeSpan Offset = TimeSpan.FromHours(6);

    /// <summary>The current instant, read from the system clock.</summary>
    public static DateTimeOffset Now => DateTimeOffset.UtcNow;

    /// <summary>Today's date on the platform clock.</summary>
    public static DateOnly Today() => DayOf(DateTimeOffset.UtcNow);

    /// <summary>The platform-clock date an instant falls on.</summary>
    public static DateOnly DayOf(DateTimeOffset instant)
        => DateOnly.FromDateTime(instant.ToOffset(Offset).DateTime);

    /// <summary>The platform-clock (Year, Month) an instant falls in.</summary>
    public static (int Year, int Month) MonthOf(DateTimeOffset instant)
    {
        var ph = instant.ToOffset(Offset);
        return (ph.Year, ph.Month);
    }

    /// <summary>First instant of the platform-clock month an instant falls
    /// in, expressed at the platform offset (midnight on the 1st).</summary>
    public static DateTimeOffset MonthStart(DateTimeOffset instant)
    {
        var ph = instant.ToOffset(Offset);
        return new(ph.Year, ph.Month, 1, 0, 0, 0, Offset);
    }
}
