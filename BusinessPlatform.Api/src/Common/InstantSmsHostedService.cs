using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Npgsql;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Sends instant SMS notifications for every tenant from one cluster-wide loop.
///
/// Each pass lists the active businesses that have an instant SMS rule switched on and visits
/// those whose change version has moved since the last visit. Each visit runs under that
/// business's tenant override, so the scoped services resolve through its tenant filters.
///
/// When the change signal is not listening every pass visits every candidate; otherwise a full
/// pass runs once per <see cref="Backstop"/>.
/// </summary>
public sealed class InstantSmsHostedService : BackgroundService
{
    private readonly IServiceScopeFactory _scopes;
    private readonly NpgsqlDataSource _npg;
    private readonly ChangeSignals _signals;
    private readonly ILogger<InstantSmsHostedService> _log;

    public InstantSmsHostedService(IServiceScopeFactory scopes, NpgsqlDataSource npg,
        ChangeSignals signals, ILogger<InstantSmsHostedService> log)
    { _scopes = scopes; _npg = npg; _signals = signals; _log = log; }

    private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(45);

    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How often every candidate business is revisited regardless of its change version, so work
    /// whose version never moved is still picked up.
    /// </summary>
    internal static readonly TimeSpan Backstop = TimeSpan.FromMinutes(5);

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Cancellation during the start-up delay ends the service before any pass runs.
        try { await Task.Delay(InitialDelay, ct); }
        catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(Interval);
        do
        {
            try
            {
                // Only one instance in the cluster runs a pass at a time.
                await ClusterLock.TryRunAsync(_npg, "instant-sms", TickAsync, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) { _log.LogError(ex, "Instant SMS pass failed; next run in {Interval}.", Interval); }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Per-process state, touched only by TickAsync, which the loop awaits one pass at a time.
    /// </summary>
    private readonly Dictionary<Guid, long> _visited = new();
    /// <summary>
    /// MinValue makes the first pass in this process a full pass.
    /// </summary>
    private DateTimeOffset _lastFullPass = DateTimeOffset.MinValue;

    /// <summary>
    /// A business is visited on a full pass, when it has not been visited yet, or when its change
    /// version differs from the one recorded at its last visit.
    /// </summary>
    internal static bool NeedsVisit(IReadOnlyDictionary<Guid, long> visited, Guid businessId, long version, bool full)
        => full || !visited.TryGetValue(businessId, out long at) || at != version;

    private async Task TickAsync(CancellationToken ct)
    {
        DateTimeOffset now;
        bool full;
        List<(Guid BusinessId, Guid OwnerUserId)> candidates;

        // The tenant filters are bypassed: this loop enumerates businesses across all tenants.
        using (var scope = _scopes.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();

            // Only active businesses with at least one instant SMS rule switched on can send anything.
            var rows = await db.InstantSmsRules.IgnoreQueryFilters().AsNoTracking()
                .Join(db.Businesses.IgnoreQueryFilters().AsNoTracking(), r => r.BusinessId, b => b.Id, (r, b) => new { r, b })
                .Where(x => (x.r.SaleEnabled || x.r.BookingEnabled || x.r.PaymentEnabled || x.r.OrderReadyEnabled)
                         && x.b.IsActive && !x.b.IsDeleted)
                .OrderBy(x => x.r.BusinessId)
                .Select(x => new { x.r.BusinessId, x.b.OwnerUserId })
                .ToListAsync(ct);
            candidates = rows.Select(x => (x.BusinessId, x.OwnerUserId)).ToList();
        }

        // An empty list also resets state, so a business that reappears later is visited fresh.
        if (candidates.Count == 0)
        {
            // No business can send, so nothing recorded is worth keeping.
            _visited.Clear();
            return;
        }

        // Taken once per pass; every business in the pass gets the same time.
        now = DateTimeOffset.UtcNow;

        // Without a listening change signal every pass is full; otherwise one pass per Backstop is.
        full = !_signals.IsListening || now - _lastFullPass >= Backstop;
        if (full) _lastFullPass = now;

        // Drops businesses that left the candidate list, so the map stays bounded and a returning
        // business counts as unvisited.
        foreach (var gone in _visited.Keys.Except(candidates.Select(s => s.BusinessId)).ToList())
            _visited.Remove(gone);

        foreach (var (businessId, ownerUserId) in candidates)
        {
            var version = _signals.Version(businessId);
            if (!NeedsVisit(_visited, businessId, version, full)) continue;

            // Recorded before the work; a failure below forgets it again so the next pass retries.
            _visited[businessId] = version;

            try
            {
                // The override is begun before the scope so that services resolved from the scope
                // see this business as the tenant.
                using var tenant = TenantOverride.Begin(businessId);
                // Created inside the override so the scoped services see this tenant.
                using var scope = _scopes.CreateScope();
                var sp = scope.ServiceProvider;
                var sites = sp.GetRequiredService<IInstantSmsSite>();
                // These skips leave the version recorded, so the business is not rechecked until
                // its version moves or a full pass runs.
                if (!await sites.SendsForAsync(businessId, ct)) continue;
                var entitlements = sp.GetRequiredService<IEntitlementService>();
                if (!await entitlements.HasFeatureAsync(ownerUserId, "sms", ct)) continue;
                if (!await entitlements.HasFeatureAsync(ownerUserId, "sms_instant", ct)) continue;
                var sent = await sp.GetRequiredService<IInstantSmsService>().RunAsync(now, ct);
                if (sent > 0)
                    _log.LogInformation("Instant SMS: {Count} text(s) for business {BusinessId}.", sent, businessId);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // Forget the version so the next pass retries this business without waiting for a change.
                _visited.Remove(businessId);
                _log.LogError(ex, "Instant SMS failed for business {BusinessId}.", businessId);
            }
        }
    }
}
