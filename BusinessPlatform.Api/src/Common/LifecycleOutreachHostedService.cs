/*
 * Runs lifecycle outreach on a timer, but only when Outreach:Lifecycle:Enabled is true. After a
 * five-minute wait it runs once, then again on each hourly tick until the host stops. Each run
 * goes through ClusterLock.TryRunAsync under the name "lifecycle-outreach" using the shared Npgsql
 * data source. Inside, a fresh scope supplies the outreach service, and its returned count is
 * logged when above zero.
 */
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// The hourly trigger for lifecycle outreach. Off by default via
/// `Outreach:Lifecycle:Enabled=false`; it is switched on per host.
/// </summary>
public sealed class LifecycleOutreachHostedService : BackgroundService
{
    private static readonly TimeSpan InitialDelay = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(1);

    private readonly IServiceScopeFactory _scopes;
    private readonly NpgsqlDataSource _db;
    private readonly IConfiguration _config;
    private readonly ILogger<LifecycleOutreachHostedService> _log;

    public LifecycleOutreachHostedService(IServiceScopeFactory scopes, NpgsqlDataSource db,
        IConfiguration config, ILogger<LifecycleOutreachHostedService> log)
    {
        _scopes = scopes;
        _db = db;
        _config = config;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!_config.GetValue("Outreach:Lifecycle:Enabled", false))
        {
            _log.LogInformation("Lifecycle outreach is off (set Outreach:Lifecycle:Enabled=true to turn it on).");
            return;
        }

        // Cancellation during the initial wait ends the service quietly instead of throwing out of
        // ExecuteAsync.
        try { await Task.Delay(InitialDelay, ct); } catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(Interval);
        // The do-while makes the first run follow the initial delay directly rather than an hour
        // later.
        do
        {
            try
            {
                await BusinessPlatform.Infrastructure.Persistence.ClusterLock.TryRunAsync(_db,
                    "lifecycle-outreach", async token =>
                    {
                        // Each run takes its own scope and disposes it afterwards, since this
                        // service lives as long as the host.
                        using var scope = _scopes.CreateScope();
                        var service = scope.ServiceProvider.GetRequiredService<IPlatformOutreachService>();
                        var queued = await service.RunLifecycleAsync(token);
                        if (queued > 0)
                        {
                            _log.LogInformation("Lifecycle outreach queued {Count} email(s).", queued);
                        }
                    }, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex)
            {
                // Any other exception is logged and waits for the next tick, including a
                // cancellation the host's token did not cause.
                _log.LogError(ex, "Lifecycle outreach failed; next run in {Interval}.", Interval);
            }
        } while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }
}
