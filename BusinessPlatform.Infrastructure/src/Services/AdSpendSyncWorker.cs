using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Re-pulls the last few days of Meta campaign spend every six hours.
///
/// Yesterday's and today's numbers keep accruing after they are first written, so a one-off pull
/// would leave both days short. Three days is enough to pick up same-day spend landing overnight
/// and the tail of yesterday reported late.
///
/// Runs under a cluster-wide lock so several replicas do not all pull from Meta at once.
/// </summary>
public sealed class AdSpendSyncWorker : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly NpgsqlDataSource _db;
    private readonly ILogger<AdSpendSyncWorker> _log;

    public AdSpendSyncWorker(IServiceScopeFactory scopes, NpgsqlDataSource db,
        ILogger<AdSpendSyncWorker> log)
    {
        _scopes = scopes;
        _db = db;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait a couple of minutes after startup before the first pull.
        try { await Task.Delay(TimeSpan.FromMinutes(2), stoppingToken); } catch (OperationCanceledException) { return; }

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // When another replica already holds the lock, this replica skips the round and
                // waits the full six hours.
                await ClusterLock.TryRunAsync(_db, "ad-spend-sync", async token =>
                {
                    // A new scope is created per round because the service and its DbContext are
                    // scoped and must not outlive a single sync.
                    using var scope = _scopes.CreateScope();
                    var settings = scope.ServiceProvider.GetRequiredService<ITrackingSettings>();
                    // Nothing to sync until an ad account is configured, and that is the normal
                    // state for a fresh install — not an error worth a warning log line.
                    if (string.IsNullOrWhiteSpace(settings.Effective.MetaAdAccountId)) return;

                    var svc = scope.ServiceProvider.GetRequiredService<IAdCampaignService>();
                    // The result is discarded, so a validation error such as a refused token
                    // produces no log line here; only thrown exceptions reach the catch below.
                    await svc.SyncMetaAsync(3, token);
                }, stoppingToken);
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _log.LogWarning(ex, "Scheduled ad spend sync failed");
            }

            // The six-hour wait is counted from the end of a round, so start times drift later by
            // however long each sync takes.
            try { await Task.Delay(TimeSpan.FromHours(6), stoppingToken); } catch (OperationCanceledException) { break; }
        }
    }
}
