/*
 * Keeps an in-memory version number for each business and lets callers long-poll until it changes.
 * A background loop holds a PostgreSQL LISTEN connection on the channel and calls Bump for each
 * notification whose payload parses as a Guid. Bump raises the counter, completes that business's
 * pending waiter and evicts its cached version key in the background. When Desktop:Enabled is
 * true, listening starts only after the first WaitAsync call, and every (re)connect bumps every
 * known business.
 */
using System.Collections.Concurrent;
using BusinessPlatform.Application.Abstractions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

public sealed class ChangeSignals : BackgroundService
{
    public const string Channel = "bisnesy_changes";

    private readonly NpgsqlDataSource _dataSource;
    private readonly ICacheService _cache;
    private readonly ILogger<ChangeSignals> _log;
    private readonly IConfiguration? _config;

    private readonly ConcurrentDictionary<Guid, long> _versions = new();
    /// <summary>
    /// At most one completion source per business, shared by all its concurrent waiters; Bump
    /// removes it, so later waiters get a fresh one.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource> _waiters = new();
    private readonly TaskCompletionSource _listenWanted = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Seeded with the current Unix milliseconds, so versions issued after a restart start from a
    /// new base rather than from zero.
    /// </summary>
    private long _epoch;
    private volatile bool _listening;

    public ChangeSignals(
        NpgsqlDataSource dataSource, ICacheService cache,
        ILogger<ChangeSignals> log, IConfiguration? config = null)
    {
        _dataSource = dataSource;
        _cache = cache;
        _log = log;
        _config = config;
        _epoch = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public bool IsListening => _listening;

    public long Version(Guid businessId) =>
        _versions.GetOrAdd(businessId,
            _ => Interlocked.Read(ref _epoch));

    public async Task<long> WaitAsync(
        Guid businessId, long seen, TimeSpan max, CancellationToken ct)
    {
        // Releases the gate in ExecuteAsync when Desktop:Enabled holds back listening.
        _listenWanted.TrySetResult();
        var current = Version(businessId);
        if (current != seen) return current;

        var waiter = _waiters.GetOrAdd(businessId,
            _ => new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));

        // Checked again after registering, because a Bump between the first check and GetOrAdd
        // finds no waiter to complete and the caller would otherwise sleep until the timeout.
        current = Version(businessId);
        if (current != seen) return current;

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(max);
        try
        {
            await waiter.Task.WaitAsync(timeout.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
        }

        // Reached on change or on timeout, since only the caller's own cancellation propagates;
        // the result equals seen when nothing changed.
        return Version(businessId);
    }

    public void Bump(Guid businessId)
    {
        // A business unseen so far starts one above the epoch, so it differs from what Version
        // would have returned: epoch 1000 gives 1001.
        _versions.AddOrUpdate(businessId,
            _ => Interlocked.Read(ref _epoch) + 1,
            (_, v) => v + 1);

        if (_waiters.TryRemove(businessId, out var w))
            w.TrySetResult();

        EvictVersion(businessId);
    }

    private void BumpAll()
    {
        Interlocked.Increment(ref _epoch);
        foreach (var id in _versions.Keys)
            Bump(id);
    }

    private void EvictVersion(Guid businessId)
    {
        // Not awaited, so Bump, which also runs inside the notification handler, never waits on
        // the cache; a failed removal is only logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await _cache.RemoveAsync(
                    TenantCacheKeys.Version(businessId), CancellationToken.None);
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex,
                    "Change signals: could not evict the change token for shop {Business}.",
                    businessId);
            }
        });
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (_config?.GetValue<bool>("Desktop:Enabled") == true)
        {
            try { await _listenWanted.Task.WaitAsync(stoppingToken); }
            catch (OperationCanceledException) { return; }
        }

        var backoff = TimeSpan.FromSeconds(1);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await using var conn = await _dataSource.OpenConnectionAsync(stoppingToken);
                // The handler fires while conn.WaitAsync below is draining notifications.
                conn.Notification += (_, e) =>
                {
                    if (Guid.TryParse(e.Payload, out var id)) Bump(id);
                };
                await using (var cmd = new NpgsqlCommand($"LISTEN {Channel}", conn))
                    await cmd.ExecuteNonQueryAsync(stoppingToken);

                // Changes that happened while disconnected are gone from the
                // channel — treat every known shop as changed.
                BumpAll();
                _listening = true;
                backoff = TimeSpan.FromSeconds(1);

                while (!stoppingToken.IsCancellationRequested)
                {
                    // Drains notifications; wakes on activity or every 60s.
                    if (!await conn.WaitAsync(TimeSpan.FromSeconds(60), stoppingToken))
                    {
                        // Sent after 60 idle seconds so that a dropped connection surfaces as an
                        // exception and leads to a reconnect.
                        await using var ping = new NpgsqlCommand("SELECT 1", conn);
                        await ping.ExecuteScalarAsync(stoppingToken);
                    }
                }
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                _listening = false;
                break;
            }
            catch (Exception ex)
            {
                _listening = false;
                _log.LogWarning(ex,
                    "Change signals: listening connection lost; retrying in {Delay}.",
                    backoff);
                try { await Task.Delay(backoff, stoppingToken); }
                catch (OperationCanceledException) { break; }
                // The delay doubles after each failure, 1, 2, 4, 8, 16, then stays at 30 seconds,
                // and resets to 1 once LISTEN succeeds again.
                backoff = TimeSpan.FromSeconds(Math.Min(30, backoff.TotalSeconds * 2));
            }
        }
    }
}
