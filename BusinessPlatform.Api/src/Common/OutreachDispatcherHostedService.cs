/*
 * Drains an outbound messaging outbox in the background: after a two-minute start delay and then
 * every 30 seconds, it calls ClusterLock.TryRunAsync under the name "outreach-dispatch" with a
 * callback that resolves IOutreachDispatcher from a fresh scope and asks it to drain up to 25
 * items. A failed run is logged and retried on the next tick.
 */
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Infrastructure.Persistence;
using Npgsql;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Periodically drains the messaging outbox through <see cref="IOutreachDispatcher"/>,
/// on one instance at a time under a cluster-wide lock.
/// </summary>
public sealed class OutreachDispatcherHostedService : BackgroundService
{
    static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);
    static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);
    const int BatchSize = 25;

    private readonly IServiceScopeFactory _scopes;
    private readonly NpgsqlDataSource _db;
    private readonly ILogger<OutreachDispatcherHostedService> _log;

    public OutreachDispatcherHostedService(
        IServiceScopeFactory scopes,
        NpgsqlDataSource db,
        ILogger<OutreachDispatcherHostedService> log)
    {
        _scopes = scopes;
        _db = db;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation during the start delay ends the service before any timer is created.
            await Task.Delay(InitialDelay, ct);
        }
        catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(Interval);
        while (true)
        {
            try
            {
                await ClusterLock.TryRunAsync(_db, "outreach-dispatch", async token =>
                {
                    // A new scope per run gives the scoped dispatcher a fresh lifetime each tick,
                    // disposed when the callback finishes.
                    using var scope = _scopes.CreateScope();
                    var dispatcher = scope.ServiceProvider.GetRequiredService<IOutreachDispatcher>();
                    await dispatcher.DrainAsync(BatchSize, token);
                }, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Other failures are only logged, so one bad run does not stop later ticks.
                _log.LogError(ex, "Outreach dispatch failed; next run in {Interval}.", Interval);
            }

            // Runs never overlap, because the loop finishes each drain before it waits. If ticks
            // are missed during a long run, the next wait completes at once.
            if (!await timer.WaitForNextTickAsync(ct).ConfigureAwait(false)) break;
        }
    }
}
