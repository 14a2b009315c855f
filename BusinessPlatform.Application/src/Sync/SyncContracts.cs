namespace BusinessPlatform.Application.Sync;

public sealed record SyncPullRequest(
    DateTimeOffset? Since,
    int WindowDays = 90,
    int Limit = 500)
{
    /// <summary>
    /// Out-of-range values are replaced by the default, not clamped: 1000 days becomes 90, not 730.
    /// </summary>
    public int NormalizedWindow => WindowDays is >= 1 and <= 730 ? WindowDays : 90;
    /// <summary>
    /// Same rule: a limit of 10 becomes 500, not 50.
    /// </summary>
    public int NormalizedLimit => Limit is >= 50 and <= 2000 ? Limit : 500;

    // 2-minute overlap on read; keeps clock-skew + flush-boundary
    // rows from being missed. Null Since stays null.
    public DateTimeOffset? EffectiveSince => Since?.AddMinutes(-2);
}

public sealed record SyncDelta(
    DateTimeOffset ServerTimeUtc,
    string ChangeToken,   // opaque — client must not parse
    DateTimeOffset NextSince,
    bool HasMore,
    DateOnly WindowFrom,
    SyncTables Tables,
    int ReplicaEpoch = 0);
