namespace BusinessPlatform.Application.Marketing;

/// <summary>Sweeps analytics state into dated funnel milestones.</summary>
public interface IFunnelEventRecorder
{
    /// <summary>Record the milestones crossed by <paramref name="now"/> that are
    /// not recorded yet. Returns how many were added (0 outside the daily
    /// window, which keeps the 10-minute cadence cheap).</summary>
    Task<int> RecordAsync(DateTimeOffset now, CancellationToken ct);
}
