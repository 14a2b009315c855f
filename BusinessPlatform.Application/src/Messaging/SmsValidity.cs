namespace BusinessPlatform.Application.Messaging;

/// <summary>Expiry (validity) policy for purchased SMS credits.</summary>
public static class SmsValidity
{
    public const int MaxDays = 730;

    /// <summary>"100:60,50:45" → [(50,45),(100,60)], ascending, one entry per credit level, bounded.</summary>
    public static IReadOnlyList<(int Credits, int Days)> Parse(string? raw)
    {
        var tiers = new SortedDictionary<int, int>();
        // Empty or null input yields no tiers; malformed pairs, non-positive numbers and
        // unparsable values are skipped silently.
        foreach (var part in (raw ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = part.Split(':', StringSplitOptions.TrimEntries);
            // A repeated credit level keeps the last pair seen, and days are clamped, so "100:999"
            // becomes (100,730).
            if (p.Length == 2 && int.TryParse(p[0], out var credits) && int.TryParse(p[1], out var d) && credits > 0 && d > 0)
                tiers[credits] = Math.Min(d, MaxDays);
        }
        // SortedDictionary keys give ascending credit order, so Format round-trips to a normalized
        // string.
        return tiers.Select(t => (Credits: t.Key, Days: t.Value)).ToList();
    }

    public static string Format(IEnumerable<(int Credits, int Days)> tiers) =>
        string.Join(",", tiers.Select(t => $"{t.Credits}:{t.Days}"));

    /// <summary>Credits purchased → validity days for a live purchase (HIGHEST matching tier, base fallback;
    /// never shortens below base).</summary>
    public static int DaysFor(int credits, int baseDays,
        IReadOnlyList<(int Credits, int Days)> tiers)
    {
        var days = baseDays;
        foreach (var (tierCredits, tierDays) in tiers)
            if (credits >= tierCredits && tierDays > days) days = tierDays;
        return days;
    }
}
