using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Desktop.Cloud;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// The desktop's live path into the cloud: holds one server-Wait open per shared business
/// and reports each settled Wait through <see cref="DesktopSyncState.MarkLiveOk"/>.
///
/// A failed or offline attempt simply waits out the gap before asking again.
/// </summary>
public sealed class DesktopLiveSignal(
    DesktopSyncStore store, DesktopSyncState state,
    DesktopCloudSession session, CloudClient cloud,
    ILogger<DesktopLiveSignal> log) : BackgroundService
{
    /// <summary>What to wait between server asks while a stream is not up.</summary>
    private static readonly TimeSpan RetryGap = TimeSpan.FromSeconds(15);
    /// <summary>What to wait while signed out.</summary>
    private static readonly TimeSpan IdleGap = TimeSpan.FromSeconds(60);
    /// <summary>How often the running streams are reconciled with the local links.</summary>
    private static readonly TimeSpan Reconcile = TimeSpan.FromMinutes(1);

    /// <summary>
    /// One entry per shared business: the running Wait loop and the source that stops it. Only
    /// ExecuteAsync adds or removes entries.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (Task Loop, CancellationTokenSource Stop)> _loops = new();

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Let the rest of the host settle first - the first pass reads the links table.
        try { await Task.Delay(TimeSpan.FromSeconds(20), stoppingToken); }
        catch (OperationCanceledException) { return; }

        // Each pass starts loops for newly shared businesses and stops loops for ones no longer
        // shared, so a change to the links table takes effect within one Reconcile interval.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var links = await store.LinksAsync(stoppingToken);
                // Links still in the "seeding" state get no loop yet; they are picked up on a
                // later pass once their state changes.
                var shared = links.Where(l => l.IsShared && l.State != "seeding")
                    .Select(l => l.BusinessId).ToHashSet();

                foreach (var businessId in shared.Where(id => !_loops.ContainsKey(id)))
                {
                    // Linked to the host token, so stopping the host also stops every loop without
                    // a separate cancel.
                    var stop = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
                    // The task is stored without being awaited; WatchAsync catches its own
                    // failures, so a loop only ends through cancellation.
                    _loops[businessId] = (WatchAsync(businessId, stop.Token), stop);
                }
                // ToList snapshots the pairs to stop, so removing entries does not disturb the
                // enumeration.
                foreach (var (businessId, (_, stop)) in _loops.Where(p => !shared.Contains(p.Key)).ToList())
                {
                    stop.Cancel();
                    _loops.TryRemove(businessId, out _);
                    // Dropping the stamp keeps a business that is shared again later from counting
                    // as live until its new loop settles a Wait.
                    state.ForgetLive(businessId);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            { log.LogWarning(ex, "Live sync: could not read the links."); }

            try { await Task.Delay(Reconcile, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }

        // Loops are only cancelled here, not awaited; each stops at its next cancellation point.
        foreach (var (_, stop) in _loops.Values) stop.Cancel();
    }

    /// <summary>
    /// Holds one business's server-Wait loop until the host's token is cancelled or the
    /// business is no longer shared. Every failure - no session, offline, a broken request -
    /// is just a reason to wait <see cref="RetryGap"/> and ask again.
    /// </summary>
    private async Task WatchAsync(Guid businessId, CancellationToken ct)
    {
        // 0 means "ask once and take whatever the cloud says now" - the next loop's version
        // is then the comparison that wakes the worker, not this one's.
        long seen = 0;

        while (!ct.IsCancellationRequested)
        {
            // Zero means the next Wait is asked at once; every non-success path below sets a gap.
            var pause = TimeSpan.Zero;
            try
            {
                var (tokenState, token) = await session.AccessTokenAsync(ct);
                if (tokenState != CloudTokenState.Ok || token is null)
                {
                    // Offline retries after the shorter RetryGap; any other non-Ok token state,
                    // such as signed out, waits IdleGap.
                    pause = tokenState == CloudTokenState.Offline ? RetryGap : IdleGap;
                }
                else
                {
                    // The last seen version is passed back, so the call settles when the cloud
                    // moves past it.
                    var response = await cloud.WaitForChangeAsync(token, businessId, seen, ct);
                    if (response is { Ok: true, Value: { } newer })
                    {
                        // Whenever the version moved since the last answer, nudge the worker so
                        // the new changes are drained promptly. The very first answer is the
                        // baseline.
                        if (seen != 0 && newer.V != seen) state.Nudge();
                        // The baseline is taken from the first answer, so a first version of 5 is
                        // recorded without a nudge, and a later answer of 7 nudges.
                        seen = newer.V;
                        // Stamped on every settled Wait, including one whose version did not move,
                        // so IsLiveHealthy sees the loop as alive.
                        state.MarkLiveOk(businessId);
                    }
                    else
                    {
                        pause = RetryGap;
                    }
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Logged at Debug because a failure here is routine and only leads to a RetryGap
                // pause before the next ask.
                log.LogDebug(ex, "Live sync wait failed for {Business}.", businessId);
                pause = RetryGap;
            }

            if (pause > TimeSpan.Zero)
            {
                try { await Task.Delay(pause, ct); }
                catch (OperationCanceledException) { break; }
            }
        }
    }
}
