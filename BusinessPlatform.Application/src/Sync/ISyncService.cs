namespace BusinessPlatform.Application.Sync;

using BusinessPlatform.Application.Tenancy;

/// <summary>Builds a device's pull and snapshot from the caller's own businesses' data.</summary>
public interface ISyncService
{
    /// <summary>
    /// Everything the calling device has not seen, for the businesses <paramref name="request"/>
    /// names. A business not listed in <paramref name="request.Cursors"/> has no cursor and gets a
    /// snapshot instead — a device takes its inventory once and pulls the rest after.
    /// </summary>
    Task<SyncDelta> PullAsync(SyncPullRequest request, CancellationToken ct);

    /// <summary>The cursor a snapshot is handed alongside: the newest change in any business the
    /// caller belongs to, so the first pull after a snapshot arrives empty rather than re-sending
    /// what the snapshot just delivered.</summary>
    Task<string> ChangeTokenAsync(CancellationToken ct);
}
