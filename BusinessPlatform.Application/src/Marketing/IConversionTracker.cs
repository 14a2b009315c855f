namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// Server-side conversion reporting with stored browser identifiers and attribution, plus retry of
/// failed deliveries.
/// </summary>
public interface IConversionTracker
{
    /// <summary>
    /// Report one conversion. Returns false when tracking is disabled or
    /// could not be logged. Reporting is best-effort: the method never
    /// throws, and the HTTP delivery happens in a request-independent scope.
    /// </summary>
    Task<bool> TrackAsync(ConversionEvent conversion, CancellationToken ct);

    /// <summary>
    /// Persist a subscriber's browser identifiers (fbp/fbc/UA/IP/URL) — what
    /// Meta's Event Match Quality wants alongside hashed PII. Sent once at
    /// signup; later conversions in server-only contexts (renewal webhook,
    /// task completion) re-use them from here. First capture wins: an
    /// existing non-null value is never overwritten.
    /// </summary>
    Task RememberIdentityAsync(
        Guid userId, string? fbp, string? fbc, string? userAgent, string? ipAddress,
        string? sourceUrl, CancellationToken ct,
        string? gaClientId = null, string? country = null, string? city = null, string? region = null);

    /// <summary>
    /// Record where a user came from (channel + optional UTM) on first signup.
    /// First capture wins: a user's acquisition channel is set once, never
    /// overwritten. Called after RegisterAsync like RememberIdentityAsync.
    /// </summary>
    Task RememberAttributionAsync(Guid userId, AttributionInput input, CancellationToken ct);

    /// <summary>Retry one failed event log row.</summary>
    Task<int> RetryAsync(Guid eventLogId, CancellationToken ct);

    /// <summary>Send every failed-or-never-sent conversion from the backlog
    /// window, oldest first, bounded per call.</summary>
    Task<int> SendMissedAsync(CancellationToken ct);
}
