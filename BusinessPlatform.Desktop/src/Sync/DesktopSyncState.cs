using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// Signalling between the desktop's views and its sync worker.
///
/// A semaphore is the whole mechanism: a view writes locally, calls <see cref="Nudge"/>, and the
/// worker drains the outbox now instead of at the end of its interval. It is 0/1 rather than a
/// counter because the worker drains everything each time, so any number of nudges while a pass is
/// running collapse into exactly one more pass when it ends.
/// </summary>
public sealed class DesktopSyncState
{
    /// <summary>
    /// Initial count 0 and maximum 1: at most one pending nudge is ever stored.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    /// <summary>Businesses whose link row says this install is paired into a shared database.</summary>
    private readonly ConcurrentDictionary<Guid, byte> _linked = new();

    public bool IsLinked(Guid businessId) => _linked.ContainsKey(businessId);

    public void SetLinked(Guid businessId, bool linked)
    {
        // The byte value is unused; the dictionary serves as a concurrent set.
        if (linked) _linked[businessId] = 0;
        else _linked.TryRemove(businessId, out _);
    }

    /// <summary>Command ids with a request to the cloud in flight right now.</summary>
    private readonly ConcurrentDictionary<Guid, byte> _inFlight = new();

    /// <summary>The hub change series this install last saw, per business.</summary>
    private readonly ConcurrentDictionary<Guid, string> _hubSeries = new();

    /// <summary>Businesses with a local operation running right now.</summary>
    private readonly ConcurrentDictionary<Guid, byte> _operating = new();

    /// <summary>The command ids being sent right now.</summary>
    public IReadOnlySet<Guid> InFlight => _inFlight.Keys.ToHashSet();
    /// <summary>
    /// The key alone marks the command as in flight; the value is ignored.
    /// </summary>
    public void Begin(Guid commandId) => _inFlight[commandId] = 0;
    public void End(Guid commandId) => _inFlight.TryRemove(commandId, out _);

    /// <summary>Marks a business as operated on until the returned handle is disposed.</summary>
    public IDisposable BeginOperation(Guid businessId)
    {
        _operating[businessId] = 0;
        // The handle removes the mark on Dispose. Two overlapping operations on one business share
        // a single entry, so the first dispose clears it for both.
        return new EndOperation(this, businessId);
    }

    public bool IsOperating(Guid businessId) => _operating.ContainsKey(businessId);

    public string HubSeriesFor(Guid businessId) => _hubSeries.GetValueOrDefault(businessId);

    public void SetHubSeries(Guid businessId, string series)
    {
        // A null, empty or blank series removes the entry, so HubSeriesFor returns null rather
        // than a blank string.
        if (!string.IsNullOrWhiteSpace(series)) _hubSeries[businessId] = series;
        else _hubSeries.TryRemove(businessId, out _);
    }

    private readonly object _roundGate = new();
    /// <summary>
    /// Passengers enrolled for the next round that has not started yet.
    /// </summary>
    private List<TaskCompletionSource> _waitingForRound = new();
    /// <summary>
    /// Passengers moved over by RoundStarting; RoundFinished resolves them.
    /// </summary>
    private List<TaskCompletionSource> _inRound = new();
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _liveOk = new();

    /// <summary>
    /// Feed keys whose media failed to download, with the time of the failure. Remembered for
    /// <see cref="MediaFailureMemory"/>.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _mediaFailed =
        new(StringComparer.Ordinal);

    /// <summary>How long a registered media failure is remembered.</summary>
    public static readonly TimeSpan MediaFailureMemory = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Ceiling on remembered media failures: at the ceiling, expired entries are swept and, if the
    /// map is still full, it is cleared outright.
    /// </summary>
    private const int MaxRememberedMediaFailures = 4000;

    /// <summary>Minimum spacing between wakes.</summary>
    public static readonly TimeSpan WakeEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// 1 while a wake is pending; TakeWake consumes it.
    /// </summary>
    private int _wake;
    /// <summary>
    /// UtcTicks of the last accepted wake; 0 until the first, so the first wake always passes.
    /// </summary>
    private long _lastWakeTicks;

    public volatile bool CloudOffline;

    private volatile bool _workerRunning;

    public bool WorkerRunning
    {
        get => _workerRunning;
        set
        {
            _workerRunning = value;
            if (value) return;

            // No worker means no next round: wake every passenger still waiting for one.
            // The ordering is the point - the flag is already down, so any passenger that
            // arrives after this is refused at NextRoundAsync instead of joining a roster
            // nobody will ever empty.
            List<TaskCompletionSource> released;
            lock (_roundGate)
            {
                // Both lists are released: those waiting for a round that will never start and
                // those in a round that will never finish.
                released = [.. _waitingForRound, .. _inRound];
                _waitingForRound = [];
                _inRound = [];
            }
            // Resolved outside the lock; passengers are created with
            // RunContinuationsAsynchronously, so their continuations do not run on this thread.
            foreach (var passenger in released) passenger.TrySetResult();
        }
    }

    /// <summary>
    /// Resolves at the next round - or at once while no worker runs, because nobody else would
    /// ever resolve it, and a passenger must not be able to outlive its own request.
    ///
    /// The roster is taken under the same lock <see cref="RoundStarting"/> and
    /// <see cref="RoundFinished"/> take it under: a passenger's entry arrives while its round is
    /// still running and is carried forward the moment that round ends - reading the list after
    /// the resolution would find the newcomers already swept out of it.
    /// </summary>
    public Task NextRoundAsync()
    {
        // Without a worker no round will ever resolve the passenger, so it returns at once.
        if (!_workerRunning) return Task.CompletedTask;
        var passenger = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_roundGate) { _waitingForRound.Add(passenger); }
        // A second check is the plain guard: the host can stop between the check above and
        // the add, and a passenger enrolled after the worker's final release is never resolved.
        if (!_workerRunning) passenger.TrySetResult();
        return passenger.Task;
    }

    /// <summary>Releases the passengers who arrived for the round about to run, and arms the ones that arrive during it.</summary>
    public void RoundStarting()
    {
        lock (_roundGate)
        {
            // Waiters are appended rather than swapped, so any passenger still in _inRound is kept
            // and resolved with this round.
            _inRound.AddRange(_waitingForRound);
            _waitingForRound = [];
        }
    }

    /// <summary>Resolves this round's passengers.</summary>
    public void RoundFinished()
    {
        List<TaskCompletionSource> arrived;
        // The swap happens under the lock, so a passenger enrolled concurrently lands in either
        // this batch or the next list and is never lost.
        lock (_roundGate) { (arrived, _inRound) = (_inRound, []); }
        foreach (var passenger in arrived) passenger.TrySetResult();
    }
    /// <summary>A view wants the outbox drained now - a change was just written locally.</summary>
    public void Nudge()
    {
        // CurrentCount is checked first to skip a useless Release. The catch covers the race where
        // two callers both see 0 and the second Release would go over the maximum of 1.
        if (_signal.CurrentCount == 0)
        {
            try { _signal.Release(); }
            catch (SemaphoreFullException) { }
        }

        // Every outbox nudge also prompts the hub check.
        NudgeHub();
    }

    /// <summary>The worker's wait: returns early when a view nudges.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) =>
        _signal.WaitAsync(timeout, ct);

    /// <summary>The hub reconcile watch's signal: check the change series now instead of at the interval.</summary>
    private readonly SemaphoreSlim _hubSignal = new(0, 1);

    /// <summary>
    /// Same collapse-to-one rule as Nudge, but on a separate semaphore so the hub watch and the
    /// worker consume their signals independently.
    /// </summary>
    public void NudgeHub()
    {
        if (_hubSignal.CurrentCount == 0)
        {
            try { _hubSignal.Release(); }
            catch (SemaphoreFullException) { }
        }
    }

    public Task<bool> WaitHubAsync(TimeSpan timeout, CancellationToken ct) =>
        _hubSignal.WaitAsync(timeout, ct);

    /// <summary>
    /// Records that a business's cloud Wait completed against the server just now.
    /// </summary>
    public void MarkLiveOk(Guid businessId) => _liveOk[businessId] = DateTimeOffset.UtcNow;

    /// <summary>Clears a business's stamp so a fresh Wait loop starts unconfirmed until its first pass settles.</summary>
    public void ForgetLive(Guid businessId) => _liveOk.TryRemove(businessId, out _);

    /// <summary>
    /// True when every one of the businesses has a Wait loop that checked in within the given
    /// interval. An empty set and any business without a fresh check-in report unhealthy.
    /// </summary>
    public bool IsLiveHealthy(IReadOnlyCollection<Guid> businessIds, TimeSpan within,
        DateTimeOffset? now = null)
    {
        // An empty set reports unhealthy, because All on an empty sequence would otherwise return
        // true.
        if (businessIds.Count == 0) return false;
        var at = now ?? DateTimeOffset.UtcNow;
        // The boundary is inclusive: a check-in exactly within ago still counts.
        return businessIds.All(id => _liveOk.TryGetValue(id, out var checkedIn) && at - checkedIn <= within);
    }

    /// <summary>Registers a feed row whose media just failed to download (and sweeps stale ones).</summary>
    public void RememberMediaFailure(string key, DateTimeOffset? now = null)
    {
        var at = now ?? DateTimeOffset.UtcNow;
        // The sweep runs only at the ceiling, so normal inserts cost nothing extra.
        if (_mediaFailed.Count >= MaxRememberedMediaFailures)
        {
            foreach (var expired in _mediaFailed
                         .Where(p => at - p.Value > MediaFailureMemory)
                         .Select(p => p.Key)
                         .ToList())
                _mediaFailed.TryRemove(expired, out _);

            // If every entry is still fresh (4000 within ten minutes), the whole map is dropped
            // rather than allowed to grow.
            if (_mediaFailed.Count >= MaxRememberedMediaFailures) _mediaFailed.Clear();
        }
        _mediaFailed[key] = at;
    }

    /// <summary>True while a row's media failed recently enough to be remembered.</summary>
    public bool MediaFailedRecently(string key, DateTimeOffset? now = null) =>
        _mediaFailed.TryGetValue(key, out var failedAt) &&
        (now ?? DateTimeOffset.UtcNow) - failedAt <= MediaFailureMemory;

    /// <summary>Forgets all remembered media failures.</summary>
    public void ClearMediaFailures() => _mediaFailed.Clear();

    /// <summary>
    /// Asks the worker to sync now rather than at the next interval, at most once per
    /// <see cref="WakeEvery"/>.
    /// </summary>
    public void Wake() => Wake(DateTimeOffset.UtcNow);

    public bool Wake(DateTimeOffset now)
    {
        var last = Interlocked.Read(ref _lastWakeTicks);
        if (now.UtcTicks - last < WakeEvery.Ticks) return false;
        // Compare-and-swap lets only one of two concurrent callers win inside the same window; the
        // loser returns false without nudging.
        if (Interlocked.CompareExchange(ref _lastWakeTicks, now.UtcTicks, last) != last) return false;
        // The flag is raised before Nudge, so the worker that wakes already sees it through
        // TakeWake.
        Interlocked.Exchange(ref _wake, 1);
        Nudge();
        return true;
    }

    /// <summary>True exactly once per wake.</summary>
    public bool TakeWake() => Interlocked.Exchange(ref _wake, 0) == 1;

    private sealed class EndOperation(DesktopSyncState state, Guid businessId) : IDisposable
    {
        /// <summary>
        /// This removes the business regardless of other open handles for it.
        /// </summary>
        public void Dispose() => state._operating.TryRemove(businessId, out _);
    }
}
