using System.Net.NetworkInformation;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Desktop.Cloud;
using BusinessPlatform.Desktop.Licensing;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Storage;
using Microsoft.Extensions.Hosting;
using DesktopChangePage = BusinessPlatform.Infrastructure.Services.DesktopChangePage;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// Sends what the shop changed upward and brings down what the rest of the network
/// changed — for each linked business, independently.
///
/// Health: each linked business reports its own state to Cytanex Cloud about once a
/// minute — pending changes, the oldest change that has been waiting unsent, and
/// whether the cloud will take changes right now.
/// </summary>
public sealed class DesktopSyncWorker : BackgroundService
{
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How often to look for something to send while a shared business's live
    /// stream is not healthy.
    /// </summary>
    private static readonly TimeSpan SharedTick = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The same, while the live stream is healthy: the stream brings the changes,
    /// so polling is only the fallback.
    /// </summary>
    private static readonly TimeSpan SharedIdleTick = TimeSpan.FromMinutes(3);

    /// <summary>
    /// How recent a live signal must be for the stream to count as healthy.
    /// </summary>
    private static readonly TimeSpan LiveFresh = TimeSpan.FromSeconds(90);

    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Backoff while the cloud itself cannot be reached. The 5-minute cap is right
    /// for a transient 500 or a 429, and wrong for "connection refused": once the
    /// internet is back the shop should not wait minutes for its next sync.
    /// </summary>
    private static readonly TimeSpan MaxOfflineBackoff = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How often to ask the licensing service again while this install's plan
    /// does not include cloud sync.
    /// </summary>
    private static readonly TimeSpan LicenseCheckEvery = TimeSpan.FromMinutes(15);

    /// <summary>
    /// How often each linked business reports its own health to Cytanex Cloud.
    /// </summary>
    public static readonly TimeSpan HeartbeatEvery = TimeSpan.FromMinutes(1);

    /// <summary>
    /// How often the changes a shop made are checked against what Cytanex Cloud
    /// holds for it, after a check that agreed. Only for active businesses
    /// without an error.
    /// </summary>
    public static readonly TimeSpan IntegrityEvery = TimeSpan.FromHours(6);

    /// <summary>
    /// How long to send changes one at a time after the cloud said it has no
    /// batch sync, before asking again.
    /// </summary>
    private static readonly TimeSpan BatchRecheck = TimeSpan.FromHours(1);

    /// <summary>
    /// How much JSON one POST may carry. A sync that had been waiting a week, or an
    /// initial seed, arrives as a handful of posts rather than hundreds.
    /// </summary>
    public const long BatchByteBudget = 16 * 1024 * 1024;

    private DesktopSyncStore _store;
    private DesktopSyncState _state;
    private DesktopCloudSession _session;
    private CloudClient _cloud;
    private DesktopLicenseManager _licenses;
    private DesktopChangeApplier _applier;
    private ICacheService _cache;
    private IObjectStorage _storage;
    private IServiceScopeFactory _scopes;

    private bool _ownerPhoneTried;
    private ILogger<DesktopSyncWorker> _log;
    private bool _anyShared;
    private IReadOnlyCollection<Guid> _sharedIds = Array.Empty<Guid>();
    private bool _backedOff;
    private DateTimeOffset _lastPrune = DateTimeOffset.MinValue;

    /// <summary>
    /// Set when sync was switched off here, so the first round with it back on
    /// can link everything that was created while it was off. Cleared once that
    /// linking succeeds.
    /// </summary>
    private const string SyncWasOff = "cloud_sync_was_off";

    private DateTimeOffset _lastLicenseCheck = DateTimeOffset.MinValue;

    // Backed off while linking everything fails: ten minutes, doubling to twelve
    // hours, rather than trying again on every round.
    private DateTimeOffset _nextLinkAll = DateTimeOffset.MinValue;
    private TimeSpan _linkAllWait = TimeSpan.Zero;
    private bool _notedOff;

    // When each business last reported its health.
    private readonly Dictionary<Guid, DateTimeOffset> _lastHeartbeat = new();
    private DateTimeOffset _nextHeal = DateTimeOffset.MinValue;
    // When each business's next integrity check is due.
    private readonly Dictionary<Guid, DateTimeOffset> _nextIntegrity = new();

    public DesktopSyncWorker(
        DesktopSyncStore store, DesktopSyncState state, DesktopCloudSession session, CloudClient cloud,
        DesktopLicenseManager licenses, DesktopChangeApplier applier, ICacheService cache,
        IObjectStorage storage, IServiceScopeFactory scopes, ILogger<DesktopSyncWorker> log)
    {
        _store = store;
        _state = state;
        _session = session;
        _cloud = cloud;
        _licenses = licenses;
        _applier = applier;
        _cache = cache;
        _storage = storage;
        _scopes = scopes;
        _log = log;
    }

    /// <summary>How long to wait before the next round.</summary>
    public static TimeSpan NextWait(bool anyShared, bool liveHealthy)
        => anyShared ? (liveHealthy ? SharedIdleTick : SharedTick) : Tick;

    /// <summary>How long to back off after a failure, before jitter.</summary>
    public static double BackoffSeconds(string reason, int consecutiveFailures)
        => Math.Min((reason == "Offline" ? MaxOfflineBackoff : MaxBackoff).TotalSeconds,
            5 * Math.Pow(2, Math.Min(consecutiveFailures, 10)));

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await _store.MigrateAsync(stoppingToken);
        // Interrupted merges are recovered before the links are read and before any round runs.
        var interrupted = await _store.RecoverInterruptedMergesAsync(stoppingToken);
        if (interrupted > 0)
            _log.LogWarning("{Count} merge(s) were interrupted by a restart; they wait for Merge again.", interrupted);

        foreach (var link in await _store.LinksAsync(stoppingToken))
            _state.SetLinked(link.BusinessId, true);

        _state.WorkerRunning = true;
        // The network events are only hooked while the loop runs. They are unhooked in the finally
        // block even when the loop is cancelled.
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        try
        {
            await LoopAsync(stoppingToken);
        }
        finally
        {
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            _state.WorkerRunning = false;
        }
    }

    private async Task LoopAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            _state.RoundStarting();
            try
            {
                await RunOnceAsync(stoppingToken);
                await CheckIntegrityWhenDueAsync(stoppingToken);
                await HealWhenDueAsync(stoppingToken);
                await HeartbeatWhenDueAsync(stoppingToken);

                // _lastPrune starts at MinValue, so the first round prunes. After that it prunes
                // once a day, dropping records older than 30 days.
                if (DateTimeOffset.UtcNow - _lastPrune > TimeSpan.FromDays(1))
                {
                    await _store.PruneAsync(TimeSpan.FromDays(30), stoppingToken);
                    _lastPrune = DateTimeOffset.UtcNow;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogError(ex, "Sync round failed.");
            }
            finally
            {
                _state.RoundFinished();
            }

            // While backed off, the stream is not treated as healthy. A shared business then polls
            // every 10 seconds instead of every 3 minutes.
            await _state.WaitAsync(
                NextWait(_anyShared, !_backedOff && _state.IsLiveHealthy(_sharedIds, LiveFresh, null)),
                stoppingToken);
            // This short pause comes even after a wake, so a burst of network events leads to one
            // round rather than many.
            await Task.Delay(TimeSpan.FromMilliseconds(750), stoppingToken);
        }
    }

    private async Task HeartbeatWhenDueAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var due = new List<CloudLink>();
        foreach (var link in await _store.LinksAsync(ct))
        {
            if (!_lastHeartbeat.TryGetValue(link.BusinessId, out var at)
                || now - at >= HeartbeatEvery) due.Add(link);
        }
        // Due businesses are found before any token is asked for, so a round with nothing due
        // costs no cloud call.
        if (due.Count == 0) return;

        var licenseToken = _licenses.Token;
        if (licenseToken is null) return;
        var (state, token) = await _session.AccessTokenAsync(ct);
        if (state != CloudTokenState.Ok) return;

        string? version;
        await using (var scope = _scopes.CreateAsyncScope())
            version = scope.ServiceProvider.GetService<IOptions<DesktopOptions>>()?.Value.AppVersion;

        foreach (var link in due)
        {
            // The heartbeat time is stamped before the attempt, so a failing business is tried
            // again only after HeartbeatEvery, not on every round.
            _lastHeartbeat[link.BusinessId] = now;
            try
            {
                var (pending, parked) = await _store.CountsAsync(link.BusinessId, ct);
                var oldest = pending > 0 ? await _store.OldestPendingAtAsync(link.BusinessId, ct) : null;
                var cursor = await _store.GetMetaAsync(DesktopSyncManager.IntegrityKey(link.BusinessId), ct);
                var differs = cursor is { Length: > 0 };
                cursor = await _store.GetMetaAsync(DesktopSyncManager.UnmergedKey(link.BusinessId), ct);
                var unmerged = cursor is { Length: > 2 } ? 1 : 0;
                var lastSent = pending > 0 ? await _store.LastSentAtAsync(link.BusinessId, ct) : null;
                var health = DesktopSyncManager.HealthOf(link, pending, parked, now, oldest, differs, lastSent, unmerged);
                var result = await _cloud.HeartbeatAsync(token, licenseToken, link.BusinessId,
                    new DesktopHeartbeatInput(pending, parked, health,
                        DesktopSyncManager.HeartbeatReason(health, link.LastError),
                        link.LastSyncAtUtc, version, Environment.MachineName), ct);
                // Once the cloud is offline, the remaining due businesses are skipped. Their times
                // were not stamped, so they are tried on the next round.
                if (result.Offline) return;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogDebug(ex, "Heartbeat for {BusinessId} failed.", link.BusinessId);
            }
        }
    }

    /// <summary>The preference that records the last build whose automatic check
    /// has run for a business.</summary>
    public static string HealDoneKey(Guid businessId) => $"auto_heal:{businessId:N}";

    private async Task HealWhenDueAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Without a licence token, no check runs and _nextHeal stays unchanged, so the next round
        // looks again.
        if (now < _nextHeal || _licenses.Token is null) return;

        // One business per round.
        string version;
        await using (var probe = _scopes.CreateAsyncScope())
            version = probe.ServiceProvider.GetService<IOptions<DesktopOptions>>()?.Value.AppVersion ?? "0";
        var due = await HealDueAsync(version, ct);
        if (due.Count == 0)
        {
            _nextHeal = now.AddMinutes(15);
            return;
        }

        // Only the first due business is checked. After a success _nextHeal is left alone, so the
        // next round moves on to the next one. After a failure or a false result, checks wait 15
        // minutes.
        var (businessId, unlinked) = due[0];
        try
        {
            await using var scope = _scopes.CreateAsyncScope();
            if (await scope.ServiceProvider.GetRequiredService<DesktopSyncManager>()
                    .AutoHealAsync(businessId, unlinked, ct))
                await _store.SetMetaAsync(HealDoneKey(businessId), version, ct);
            else
                _nextHeal = now.AddMinutes(15);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "The automatic check of {BusinessId} failed.", businessId);
            _nextHeal = now.AddMinutes(15);
        }
    }

    /// <summary>
    /// The businesses whose automatic check is due for this build: linked ones
    /// not yet checked or found different, then businesses the cloud holds that
    /// exist here without a link.
    /// </summary>
    private async Task<List<(Guid BusinessId, bool Unlinked)>> HealDueAsync(string version, CancellationToken ct)
    {
        var due = new List<(Guid, bool)>();
        var links = await _store.LinksAsync(ct);
        foreach (var link in links)
        {
            var looksOff = await _store.GetMetaAsync(HealDoneKey(link.BusinessId), ct) != version
                || await _store.GetMetaAsync(DesktopSyncManager.IntegrityKey(link.BusinessId), ct) is { Length: > 0 };
            if (looksOff) due.Add((link.BusinessId, false));
        }
        // Unlinked businesses are looked for only once every linked one is done, and at most once
        // per build. The "auto_heal_unlinked" preference records that build.
        if (due.Count > 0 || await _store.GetMetaAsync("auto_heal_unlinked", ct) == version)
            return due;

        var (state, token) = await _session.AccessTokenAsync(ct);
        if (state != CloudTokenState.Ok) return due;

        var cloud = await _cloud.BusinessesAsync(token, ct);
        if (!cloud.Ok || cloud.Value is null) return due;

        await using var scope = _scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var cloudIds = cloud.Value.Select(b => b.Id).ToList();
        var linked = links.Select(l => l.BusinessId).ToList();
        // Query filters are ignored so that every business the cloud knows is seen. Deleted
        // businesses are excluded by hand instead.
        var unlinkedOnShop = await db.Businesses.AsNoTracking().IgnoreQueryFilters()
            .Where(b => cloudIds.Contains(b.Id) && !linked.Contains(b.Id) && !b.IsDeleted)
            .Select(b => b.Id).ToListAsync(ct);
        foreach (var id in unlinkedOnShop)
            if (await _store.GetMetaAsync(HealDoneKey(id), ct) != version)
                due.Add((id, true));

        // The build is recorded only when no unlinked business is still due, so a partly done scan
        // is repeated.
        if (due.Count == 0)
            await _store.SetMetaAsync("auto_heal_unlinked", version, ct);
        return due;
    }

    /// <summary>
    /// Checks at most one active, error-free business per round whose integrity
    /// check is due. The first check comes ten minutes after it is first seen.
    /// </summary>
    private async Task CheckIntegrityWhenDueAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var link in await _store.LinksAsync(ct))
        {
            // Businesses that are not active or carry an error get no entry here. When they become
            // eligible, they wait the first ten minutes again.
            if (link.State != "active" || link.LastError is not null) continue;

            if (!_nextIntegrity.TryGetValue(link.BusinessId, out var dueAt))
            {
                _nextIntegrity[link.BusinessId] = now.AddMinutes(10);
                continue;
            }
            if (now < dueAt) continue;

            try
            {
                await using var scope = _scopes.CreateAsyncScope();
                var agreed = await scope.ServiceProvider.GetRequiredService<DesktopSyncManager>()
                    .CheckIntegrityAsync(link.BusinessId, ct);
                // A check that disagreed is repeated after 15 minutes. One that agreed waits
                // IntegrityEvery.
                _nextIntegrity[link.BusinessId] = now + (agreed ? IntegrityEvery : TimeSpan.FromMinutes(15));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "The integrity check of {BusinessId} failed.", link.BusinessId);
                _nextIntegrity[link.BusinessId] = now + TimeSpan.FromMinutes(15);
            }
            // At most one check runs per round, even if several businesses are due.
            return;
        }
    }

    /// <summary>
    /// On a one-off license: notes when cloud sync is off, and once it is on again
    /// links everything that was created in the meantime.
    /// </summary>
    private async Task LinkWhenSyncIsSwitchedOnAsync(CancellationToken ct)
    {
        // Only a valid one-off licence goes further; subscriptions return here straight away.
        if (_licenses.Current is not { IsValid: true, Claims: { Kind: not "subscription" } claims }) return;

        var now = DateTimeOffset.UtcNow;
        if (!claims.HasCloudService("cloudSync", now))
        {
            // The off marker is written once per process. It stays in the store until a full link
            // succeeds, so a restart does not lose it.
            if (!_notedOff)
            {
                await _store.SetMetaAsync(SyncWasOff, "1", ct);
                _notedOff = true;
            }
            // The licence is asked again at most every 15 minutes, and only when an account is
            // stored.
            if (now - _lastLicenseCheck < LicenseCheckEvery || await _store.AccountAsync(ct) is null) return;
            _lastLicenseCheck = now;
            await _licenses.RefreshAsync(ct);
            return;
        }

        if (now < _nextLinkAll || await _store.GetMetaAsync(SyncWasOff, ct) is null) return;

        await using var scope = _scopes.CreateAsyncScope();
        if (await scope.ServiceProvider.GetRequiredService<DesktopSyncManager>()
                .LinkAllAsync(scope.ServiceProvider.GetRequiredService<LanHubStore>(), ct))
        {
            await _store.DeleteMetaAsync(SyncWasOff, ct);
        }
        else
        {
            // Example of the wait after repeated failures: 10, 20, 40, 80, 160, 320, 640, then 720
            // minutes from then on.
            _linkAllWait = _linkAllWait == TimeSpan.Zero
                ? TimeSpan.FromMinutes(10)
                : TimeSpan.FromMinutes(Math.Min(_linkAllWait.TotalMinutes * 2, 720));
            _nextLinkAll = now + _linkAllWait;
        }
    }

    public async Task RunOnceAsync(CancellationToken ct)
    {
        // A wake, such as a network change, drops any offline backoff, so the round that follows
        // tries at once.
        if (_state.TakeWake())
            await _store.ClearOfflineBackoffAsync(ct);

        try
        {
            await LinkWhenSyncIsSwitchedOnAsync(ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogError(ex, "Linking shops by itself failed.");
        }

        var links = (await _store.LinksAsync(ct))
            .Where(l => l.State is not ("seeding" or "needs_merge"))
            .ToList();
        _anyShared = links.Any(l => l.IsShared);
        _sharedIds = links.Where(l => l.IsShared).Select(l => l.BusinessId).ToList();
        _backedOff = false;
        // _anyShared and _backedOff are set before this return, so the next wait is worked out
        // from this round.
        if (links.Count == 0) return;

        var cloudSync = _licenses.Current is { IsValid: true, Claims: { } claims }
            && claims.HasCloudService("cloudSync", DateTimeOffset.UtcNow);
        if (!cloudSync)
        {
            // Only links not already marked get written, so a round without cloud sync does not
            // rewrite every link.
            foreach (var link in links.Where(l => l.State != "license_inactive"))
                await _store.SetLinkStateAsync(link.BusinessId, "license_inactive",
                    "Cloud sync is not active on this license.", ct);
            return;
        }

        foreach (var link in links)
        {
            // A link that is still inside its backoff is skipped for this round.
            if (link.NextAttemptAtUtc is { } next && next > DateTimeOffset.UtcNow) continue;
            await SyncBusinessAsync(link, ct);
        }
    }

    private async Task SyncBusinessAsync(CloudLink link, CancellationToken ct)
    {
        var (state, token) = await _session.AccessTokenAsync(ct);
        if (state == CloudTokenState.NeedsSignIn)
        {
            await _store.SetLinkStateAsync(link.BusinessId, "needs_sign_in",
                "Sign in to Cytanex Cloud again to keep syncing.", ct);
            return;
        }
        if (state == CloudTokenState.Offline)
        {
            await Backoff(link, "Offline", ct);
            return;
        }
        // A cloud_refused state is kept here. It is lifted only after the cloud answers, further
        // down.
        if (link.State is not ("active" or "cloud_refused"))
            await _store.SetLinkStateAsync(link.BusinessId, "active", null, ct);

        var licenseToken = _licenses.Token;
        if (licenseToken is null) return;

        var owner = await _applier.LocalOwnerAsync(link.BusinessId, ct);
        // The owner's phone number is copied once per process, whether or not the copy works.
        if (!_ownerPhoneTried && owner is { } ownerId && token is not null)
        {
            _ownerPhoneTried = true;
            try
            {
                await using var scope = _scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<DesktopOwnerPhone>().CopyAsync(token, ownerId, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Could not copy the owner's mobile number from Cytanex Cloud.");
            }
        }

        // The shop's owner is the cloud user this link belongs to.
        var localToCloud = await _store.GetUserMapAsync(link.BusinessId, ct);
        if (owner is { } localOwner)
            localToCloud[localOwner] = link.CloudUserId;
        // This inverts the user map. If two local users map to the same cloud user, ToDictionary
        // throws and the round for this business fails.
        var cloudToLocal = localToCloud.ToDictionary(m => m.Value, m => m.Key);

        var activity = false;
        var heardFromCloud = false;

        // Photos before the rows that point at them.
        if (!await SyncMediaAsync(link, token, licenseToken, ct)) return;

        while (!ct.IsCancellationRequested)
        {
            // Each pass asks for up to 50 commands again. The loop ends only when none are left,
            // so every handled command must be marked sent or parked, or the round must return.
            var batch = await _store.PendingAsync(link.BusinessId, 50, _state.InFlight, ct);
            if (batch.Count == 0) break;

            var at = 0;
            Guid? refreshedFor = null;
            while (at < batch.Count)
            {
                var take = BatchSize(batch, at, BatchByteBudget);
                // Results are matched to commands by position from `at`, one result per step. When
                // the cloud answers with fewer results than commands were sent, only that many
                // advance and the rest go out in the next pass of this loop.
                var commands = batch.Skip(at).Take(take).Select(p => ForCloud(p.Command, localToCloud)).ToList();
                var results = await ReplayAsync(token!, licenseToken, commands, ct);
                heardFromCloud |= results.Count > 0;
                // A successful batch call with no body also lands here. The command at `at` takes
                // the attempt, and the business backs off.
                if (results.Count == 0)
                {
                    await _store.MarkAttemptAsync(batch[at].Command.CommandId,
                        "The cloud gave no answer for this change.", ct);
                    await Backoff(link, "The cloud gave no answer for this change.", ct);
                    return;
                }

                var sent = new List<Guid>();
                var stop = false;
                foreach (var result in results)
                {
                    var pending = batch[at];

                    // An expired token: refresh it once per command and send that command again.
                    if (result.Status == System.Net.HttpStatusCode.Unauthorized
                        && refreshedFor != pending.Command.CommandId)
                    {
                        // Commands already accepted are saved before the refresh, because the
                        // refresh may end this round with a return.
                        await _store.MarkSentAsync(sent, ct);
                        sent.Clear();
                        (state, token) = await _session.AccessTokenAsync(ct, true);
                        if (state != CloudTokenState.Ok)
                        {
                            var needsSignIn = state == CloudTokenState.NeedsSignIn;
                            await _store.SetLinkStateAsync(link.BusinessId,
                                needsSignIn ? "needs_sign_in" : "active",
                                needsSignIn ? "Sign in to Cytanex Cloud again to keep syncing." : null, ct);
                            if (state == CloudTokenState.Offline)
                                await Backoff(link, "Offline", ct);
                            return;
                        }

                        refreshedFor = pending.Command.CommandId;
                        break;
                    }

                    var step = await HandleReplayResultAsync(link, pending, result, ct);
                    if (step == ReplayStep.Stop)
                    {
                        stop = true;
                        break;
                    }
                    if (step == ReplayStep.Sent)
                    {
                        sent.Add(pending.Command.CommandId);
                        activity = true;
                    }
                    at++;
                }

                await _store.MarkSentAsync(sent, ct);
                if (stop) return;
            }
        }

        if (link.IsShared)
        {
            // A failed pull has already backed off. Returning here skips recording a success and
            // clearing the offline flag.
            if (!await PullAsync(link, cloudToLocal, token, licenseToken, ct)) return;
            activity |= _pulledRows;
            heardFromCloud = true;
        }

        var now = DateTimeOffset.UtcNow;
        if (LiftsRefusal(link, heardFromCloud))
            await _store.SetLinkStateAsync(link.BusinessId, "active", null, ct);

        // _lastRecorded is kept only in memory. After a restart, the first quiet round is recorded
        // again.
        if (ShouldRecordSuccess(link, activity, _lastRecorded.GetValueOrDefault(link.BusinessId), now))
        {
            await _store.RecordSyncAsync(link.BusinessId, true, null, null, ct);
            _lastRecorded[link.BusinessId] = now;
        }

        // The offline flag and media failures are cleared only when a business finishes its round
        // without returning early.
        _state.CloudOffline = false;
        _state.ClearMediaFailures();
    }

    /// <summary>
    /// What one answer from the cloud means for the command it belongs to: sent,
    /// parked for review, or a reason to stop this business's round and back off.
    /// </summary>
    private async Task<ReplayStep> HandleReplayResultAsync(
        CloudLink link, PendingCommand pending, CloudResult<object?> result, CancellationToken ct)
    {
        if (result.Ok) return ReplayStep.Sent;

        var reason = result.Error ?? result.Status?.ToString() ?? "Unknown error";
        // A 409 is retried only when its title is "Concurrency". Any other 409 falls through and
        // is parked.
        if (result.Offline || result.Status is null or >= System.Net.HttpStatusCode.InternalServerError
            || result.Status == System.Net.HttpStatusCode.TooManyRequests
            || (result.Status == System.Net.HttpStatusCode.Conflict && result.Title == "Concurrency"))
        {
            // Worth trying again later.
            await _store.MarkAttemptAsync(pending.Command.CommandId, reason, ct);
            await Backoff(link, result.Offline ? "Offline" : reason, ct);
            return ReplayStep.Stop;
        }

        if (result.Status == System.Net.HttpStatusCode.Forbidden)
        {
            // The refusal text decides between a licence problem and a plain refusal, and that
            // sets the link state.
            var licenseProblem = reason.Contains("license", StringComparison.OrdinalIgnoreCase);
            await _store.SetLinkStateAsync(link.BusinessId, licenseProblem ? "license_inactive" : "cloud_refused", reason, ct);
            if (licenseProblem)
                _ = _licenses.RefreshAsync(CancellationToken.None);
            await Backoff(link, reason, ct);
            return ReplayStep.Stop;
        }

        _log.LogWarning("Cloud refused {Method} {Path} ({Status}): {Reason}. Parked for review.",
            pending.Command.Method, pending.Command.Path, (int)result.Status.Value, reason);
        await _store.ParkAsync(pending.Command.CommandId, reason, ct);
        return ReplayStep.Parked;
    }

    // When each business's successful sync was last recorded.
    private readonly Dictionary<Guid, DateTimeOffset> _lastRecorded = new();

    /// <summary>
    /// Whether the last pull brought rows into this shop. Set by PullAsync and read
    /// by SyncBusinessAsync right after it — both run on this one loop, never
    /// concurrently.
    /// </summary>
    private bool _pulledRows;
    // The last caught-up answer for each business — its cursor and the version the
    // cloud said it holds there — sent along with the next request from that cursor.
    // Deliberately not persisted.
    private readonly Dictionary<Guid, (string Cursor, long Version)> _caughtUp = new();

    // Set while the cloud does NOT speak the batch API, so the refused probe is
    // repeated rarely rather than once per round.
    private DateTimeOffset _noBatchUntil = DateTimeOffset.MinValue;

    /// <summary>
    /// How many of the pending commands from <paramref name="at"/> go into one request:
    /// at most 50, and no more than the byte budget allows — though the first always goes.
    /// </summary>
    public static int BatchSize(IReadOnlyList<PendingCommand> batch, int at, long byteBudget)
    {
        long bytes = 0;
        var n = 0;
        // n counts the commands accepted so far. When a later command pushes the total over the
        // budget, the loop breaks before counting it. Example with a 16 MiB budget and bodies of
        // 10 and 10 MiB: the first is taken, the second breaks the loop, and the result is 1. A
        // null body counts as zero bytes.
        for (var idx = at; idx < batch.Count && n < 50; n++, idx++)
        {
            bytes += System.Text.Encoding.UTF8.GetByteCount(batch[idx].Command.Body ?? "");
            // A lone oversized row still goes out on its own — everything else is
            // held back, and the next batch picks it up.
            if (n > 0 && bytes > byteBudget) break;
        }

        return n;
    }

    private async Task<IReadOnlyList<CloudResult<object?>>> ReplayAsync(
        string token, string? licenseToken, IReadOnlyList<DesktopSyncCommand> commands, CancellationToken ct)
    {
        // A single command never uses the batch call. During the recheck window after a 404, every
        // send goes one at a time.
        if (commands.Count > 1 && DateTimeOffset.UtcNow >= _noBatchUntil)
        {
            var batch = await _cloud.ReplayBatchAsync(token, licenseToken, commands, ct);
            if (batch.Ok) return batch.Value ?? Array.Empty<CloudResult<object?>>();
            if (batch.Status == System.Net.HttpStatusCode.NotFound)
            {
                // An older cloud, or one that has not been deployed to yet. Remember
                // it and fall back for a while.
                _log.LogInformation("Cytanex Cloud has no batch sync; sending changes one at a time.");
                _noBatchUntil = DateTimeOffset.UtcNow + BatchRecheck;
            }
            else if (batch.Status is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.RequestEntityTooLarge)
            {
                // The service refused the batch itself; sending one at a time is
                // sound, so send that way.
            }
            else
            {
                // Any other failure becomes one result. The caller applies it to the first command
                // in the batch.
                return new[] { new CloudResult<object?>(null, batch.Status, batch.Error, batch.Offline, batch.Title) };
            }
        }

        // Only the first command goes out. The caller gets one result, advances by one, and
        // batches the rest again.
        return new[] { await _cloud.ReplayAsync(token, licenseToken, commands[0], ct) };
    }

    /// <summary>
    /// Whether a refusal may be lifted because the cloud has been heard from.
    /// </summary>
    public static bool LiftsRefusal(CloudLink link, bool heardFromCloud)
        => link.State == "cloud_refused" && heardFromCloud;

    /// <summary>
    /// Whether a business's successful round should be recorded. A quiet, healthy
    /// business that has synced before is re-recorded at most every few minutes;
    /// anything else is recorded every time.
    /// </summary>
    public static bool ShouldRecordSuccess(
        CloudLink link, bool activity, DateTimeOffset lastRecorded, DateTimeOffset now)
        => activity
            || link.LastError is not null || link.ConsecutiveFailures > 0
            || link.NextAttemptAtUtc is not null
            || link.LastSyncAtUtc is null
            || now - lastRecorded >= RecordEvery;

    private static readonly TimeSpan RecordEvery = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Uploads the customer photos this business still owes the cloud, then the
    /// records that describe them. Returns false when the cloud is away and the
    /// business has backed off.
    /// </summary>
    private async Task<bool> SyncMediaAsync(CloudLink link, string? token, string? licenseToken, CancellationToken ct)
    {
        // Only the local store has photos TO give.
        if (_storage is not LocalFileObjectStorage files) return true;

        // The first claim queues every stored photo for the business. Later rounds queue only what
        // the cloud asks for.
        if (await _store.ClaimMediaBackfillAsync(link.BusinessId, ct))
        {
            foreach (var key in files.KeysFor(link.BusinessId))
                await _store.EnqueueMediaAsync(key, link.BusinessId, "put", LocalFileObjectStorage.ContentTypeOf(key), ct);
        }
        else
        {
            // Otherwise only what this business's rows reference and the cloud
            // still needs.
            var needed = await _store.TakeNeededMediaAsync(link.BusinessId, ct);
            if (needed is { Count: > 0 })
                foreach (var key in files.KeysFor(link.BusinessId))
                    // StartsWith, not =: a needed prefix is met by any stored form of it.
                    if (needed.Any(p => key.StartsWith(p, StringComparison.Ordinal)))
                        await _store.EnqueueMediaAsync(key, link.BusinessId, "put",
                            LocalFileObjectStorage.ContentTypeOf(key), ct);
        }

        while (!ct.IsCancellationRequested)
        {
            var queue = await _store.PendingMediaAsync(link.BusinessId, 50, ct);
            if (queue.Count == 0) break;

            foreach (var (key, op, contentType) in queue)
            {
                CloudResult<object?> result;
                if (op == "delete")
                {
                    result = await _cloud.DeleteMediaAsync(token!, licenseToken, key, ct);
                }
                else
                {
                    var stream = files.OpenRead(key);
                    // A file that no longer exists is marked done, so it does not block the queue.
                    if (stream is null) { await _store.MediaDoneAsync(key, ct); continue; } // gone already — nothing to send
                    await using (stream)
                        result = await _cloud.PutMediaAsync(token!, licenseToken, key, stream,
                            contentType ?? LocalFileObjectStorage.ContentTypeOf(key), ct);
                }

                if (result.Ok) { await _store.MediaDoneAsync(key, ct); continue; }

                var reason = result.Error ?? result.Status?.ToString() ?? "Unknown error";
                // A 401 backs off without marking the photo failed, so it is sent again once the
                // business retries.
                if (result.Offline || result.Status is null or >= System.Net.HttpStatusCode.InternalServerError
                    || result.Status is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.TooManyRequests)
                {
                    // The cloud is away, or licensing is catching up — wait, and do not
                    // record a failure against the photo.
                    await Backoff(link, result.Offline ? "Offline" : reason, ct);
                    return false;
                }

                _log.LogWarning("Cloud refused photo {Key} ({Status}): {Reason}.", key, (int)result.Status!.Value, reason);
                await _store.MediaFailedAsync(key, reason, ct);
            }
        }

        foreach (var asset in await _store.UnsyncedAssetsAsync(link.BusinessId, 100, ct))
        {
            var result = await _cloud.PostMediaAssetAsync(token!, licenseToken, asset, ct);
            // A 4xx other than 401 or 429 is logged and still marked synced, so that record is
            // never sent again. A successful post also reaches the mark below.
            if (!result.Ok && result.Status is { } httpStatus
                && httpStatus is >= System.Net.HttpStatusCode.BadRequest and < System.Net.HttpStatusCode.InternalServerError
                    and not System.Net.HttpStatusCode.Unauthorized and not System.Net.HttpStatusCode.TooManyRequests)
            {
                // A record the cloud refused is not retryable; it is logged and not sent again.
                _log.LogWarning("Cloud refused photo record {Id}: {Reason}.", asset.Id, result.Error);
            }
            else if (!result.Ok)
            {
                // Offline and server errors keep it listed, so it is sent again.
                await Backoff(link, result.Offline ? "Offline" : result.Error ?? "Unknown error", ct);
                return false;
            }

            await _store.MarkAssetSyncedAsync(asset.Id, link.BusinessId, ct);
        }

        return true;
    }

    private async Task<bool> PullAsync(CloudLink link,
        IReadOnlyDictionary<Guid, Guid> cloudToLocal, string? token, string? licenseToken, CancellationToken ct)
    {
        var cursor = link.PullCursor;
        var changed = false;
        // Reset at the start of every round, not per page.
        _pulledRows = false;

        // At most 200 pages per round, so a cursor that never moves cannot hold
        // this loop forever.
        try
        {
        // This caps a round at 200 pages. The remaining pages come in the next round, starting
        // from the cursor saved by then.
        for (var page = 0; page < 200 && !ct.IsCancellationRequested; page++)
        {
            // The remembered version is sent only when it was noted at this exact cursor. Any
            // other cursor asks with no version.
            var fresh = !string.IsNullOrEmpty(cursor) && _caughtUp.TryGetValue(link.BusinessId, out var freshness)
                && freshness.Cursor == cursor
                ? freshness.Version : (long?)null;
            var result = await _cloud.ChangesAsync(token!, licenseToken, link.BusinessId, cursor, ct, fresh);
            if (!result.Ok || result.Value is null)
            {
                _caughtUp.Remove(link.BusinessId);
                var reason = result.Error ?? result.Status?.ToString() ?? "Unknown error";
                // Only a refusal that licensing does not explain marks the link refused.
                if (result.Status == System.Net.HttpStatusCode.Forbidden
                    && !reason.Contains("license", StringComparison.OrdinalIgnoreCase))
                    await _store.SetLinkStateAsync(link.BusinessId, "cloud_refused", reason, ct);
                await Backoff(link, result.Offline ? "Offline" : reason, ct);
                return false;
            }

            var data = result.Value;

            // A cloud that stores photos says where. An empty value is ignored.
            if (!string.IsNullOrEmpty(data.MediaPrefix))
                await _store.SetMediaPrefixAsync(link.BusinessId, data.MediaPrefix!, ct);

            if (data.Changes.Count > 0)
            {
                // When the applier refuses, true is returned and no backoff is recorded. The nudge
                // starts the next round at once.
                if (!await _applier.ApplyAsync(link.BusinessId, cloudToLocal, data, ct, CursorTarget.Cloud))
                {
                    _caughtUp.Remove(link.BusinessId);
                    _state.Nudge(); // the applier has parked the business; no point waiting out the timer
                    return true;
                }

                changed = true;
                _pulledRows = true;
            }
            else if (data.Cursor != cursor)
            {
                // Nothing matched the filters, but the cloud still examined rows up
                // to `Cursor`. Advance anyway, or its very next page is the same
                // empty answer.
                await _store.SetPullCursorAsync(link.BusinessId, data.Cursor!, ct);
            }

            cursor = data.Cursor;
            // The version is kept only from the last page of a catch-up. A page that says more is
            // coming drops it.
            if (!data.More && data.Version is { } caughtUp)
                _caughtUp[link.BusinessId] = (cursor, caughtUp);
            else
                // Still catching up at this cursor — what we remembered is stale.
                _caughtUp.Remove(link.BusinessId);

            if (!data.More) break;
        }
        }
        finally
        {
            // Rows were applied: the cached tenant data is stale.
            if (changed) await _cache.RemoveAsync(TenantCacheKeys.Version(link.BusinessId), CancellationToken.None);
        }

        return true;
    }

    /// <summary>
    /// What to send for one business: user ids saved at the shop, in the body and on
    /// the envelope, become the equivalent users at the cloud.
    ///
    /// Returns the same instance when there is nothing to change — the common case.
    /// </summary>
    private static DesktopSyncCommand ForCloud(
        DesktopSyncCommand command, IReadOnlyDictionary<Guid, Guid> localToCloud)
    {
        var body = command.Body is { Length: > 0 }
            ? DesktopUserIds.ToCloud(command.Body, localToCloud)
            : command.Body;

        // An actor with no cloud equivalent is sent as null, not with the local id.
        Guid? actor = command.ActorUserId is { } local && localToCloud.TryGetValue(local, out var cloud)
            ? cloud : null;

        return body == command.Body && actor == command.ActorUserId
            ? command
            : command with { Body = body, ActorUserId = actor };
    }

    private async Task Backoff(CloudLink link, string reason, CancellationToken ct)
    {
        _backedOff = true;
        // Only the "Offline" reason marks the cloud offline for the whole worker. Other reasons
        // back off just this business.
        if (reason == "Offline") _state.CloudOffline = true;
        var seconds = BackoffSeconds(reason, link.ConsecutiveFailures);
        // Jitter adds up to 20% on top, so a 300-second wait lands between 300 and 360 seconds and
        // linked businesses do not retry in step.
        var jitter = Random.Shared.NextDouble() * seconds * 0.2;
        await _store.RecordSyncAsync(link.BusinessId, false, reason,
            DateTimeOffset.UtcNow.AddSeconds(seconds + jitter), ct);
    }

    /// <summary>A network change wakes the loop for a round straight away.</summary>
    private void OnNetworkAddressChanged(object? sender, EventArgs _)
        => _state.Wake();

    /// <summary>
    /// Only a change to available wakes the loop. Losing the network waits for the normal timer.
    /// </summary>
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable) _state.Wake();
    }

    private enum ReplayStep
    {
        Sent = 0,
        Parked = 1,
        Stop = 2,
    }
}
