using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Infrastructure.Persistence;
using Npgsql;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Runs the platform-campaign dispatcher on a timer. After an initial two-minute delay,
/// the dispatcher handles a batch of up to 50 recipients every 30 seconds.
///
/// <para>Cluster-safe: a Postgres advisory lock
/// (<see cref="BusinessPlatform.Infrastructure.Persistence.ClusterLock"/>) ensures at
/// most one replica runs the dispatcher at a time. Without it, two replicas could each
/// dispatch the same recipient and send a duplicate message.
/// </para>
/// </summary>
public sealed class CampaignDispatcherHostedService(
    IServiceScopeFactory scopes,
    NpgsqlDataSource db,
    ILogger<CampaignDispatcherHostedService> log) : BackgroundService
{
    private const int BatchSize = 50;

    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(30);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Delay the first tick by 2 minutes. Later ticks follow the 30 s cadence.
        try { await Task.Delay(InitialDelay, ct); } catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                // When another replica holds the "campaign-dispatch" lock, this tick is expected
                // to skip the work rather than wait for it.
                await ClusterLock.TryRunAsync(db, "campaign-dispatch", async token =>
                {
                    // A fresh scope per tick gives the dispatcher its own scoped services, such as
                    // a new database context, instead of keeping them alive for the whole life of
                    // the service.
                    using var scope = scopes.CreateScope();
                    var dispatcher = scope.ServiceProvider.GetRequiredService<IPlatformCampaignDispatcher>();
                    var handled = await dispatcher.TickAsync(BatchSize, token);
                    if (handled > 0)
                    {
                        log.LogInformation("Campaign dispatch handled {Count} recipient(s).", handled);
                    }
                }, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                // Never let one failed tick kill the background service; the next tick
                // tries again. Logged at Error so a stuck dispatcher is visible.
                log.LogError(ex, "Campaign dispatch failed; next run in {Interval}.", Interval);
            }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }
}
