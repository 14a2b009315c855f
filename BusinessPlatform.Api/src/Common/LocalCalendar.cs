namespace BusinessPlatform.Api.Common;

/// <summary>
/// Today at the fixed offset below, not in the server's own time zone.
/// </summary>
internal static class LocalCalendar
{
    private static readonly TimeSpan Offset = TimeSpan.FromHours(6);

    /// <summary>
    /// At UTC 20:00 on the 31st, the offset time is 02:00 on the 1st, so Today is already the next
    /// day.
    /// </summary>
    public static DateOnly Today => DateOnly.FromDateTime(
        DateTimeOffset.UtcNow.ToOffset(Offset).DateTime);

    /// <summary>
    /// Reads Today twice; a call at midnight at the offset could mix two dates.
    /// </summary>
    public static DateOnly MonthStart => new(Today.Year, Today.Month, 1);
}
