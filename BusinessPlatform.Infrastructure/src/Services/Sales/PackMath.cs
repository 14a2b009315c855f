namespace BusinessPlatform.Infrastructure.Services.Sales;

/// <summary>
/// Revenue recognition over a pack of <paramref name="sessionsTotal"/> sessions holding
/// <paramref name="valueTotal"/>: each session releases an equal share, rounded to 2 places
/// and never more than what remains. The last session takes exactly what remains.
/// </summary>
internal static class PackMath
{
    /// <summary>
    /// Releasing 100 over 3 sessions gives 33.33, then 33.33, then 34.34 minus what the earlier
    /// releases left out, which is 33.34 here. A session past the count releases whatever remains,
    /// which is zero once the pack is spent.
    /// </summary>
    public static decimal Release(decimal valueTotal, decimal valueReleased, int sessionsTotal, int sessionsUsedAfter)
    {
        // Clamped at zero so an over-released pack never yields a negative release.
        var remaining = Math.Max(0m, valueTotal - valueReleased);
        return sessionsUsedAfter < sessionsTotal
            ? Math.Min(remaining, Math.Round(valueTotal / sessionsTotal, 2, MidpointRounding.AwayFromZero))
            : remaining;
    }
}
