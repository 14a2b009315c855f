using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Fires due campaigns. Every pass finds Scheduled campaigns whose
/// fire time has passed, claims each by moving it back to Draft, and dispatches it through
/// ICampaignService.DispatchAsync. The table is read without a tenant filter (no
/// HttpContext here), so the fire is detected cross-tenant and then dispatched per row
/// under a tenant override bound to that campaign's business.
/// </summary>
public sealed class ScheduledCampaignHostedService : BackgroundService
{
    // Two-minute cadence: a scheduled time lands within this window of going out, well
    // inside any expectation one sets picking a future slot.
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(2);
    // Bounds one pass's work so a backlog after downtime drains over a few passes, not one
    // long pass during which the scheduler holds a process lane.
    private const int MaxPerPass = 50;

    private IServiceScopeFactory _scopes;
    private ILogger<ScheduledCampaignHostedService> _log;

    public ScheduledCampaignHostedService(IServiceScopeFactory scopes, ILogger<ScheduledCampaignHostedService> log)
    {
        _scopes = scopes;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Let startup settle before the first pass.
        try { await Task.Delay(TimeSpan.FromMinutes(1), ct); }
        catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(Interval);
        // This is a do-while, so the first pass runs right after the startup delay instead of
        // waiting a full interval.
        do
        {
            // Any other failure ends only this pass. The timer keeps running and the next tick
            // tries again.
            try { await RunAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) { _log.LogWarning(ex, "Scheduled campaign pass failed; retrying next run."); }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }

    // Internal seam: runs one pass without timing, so a test drives it
    // deterministically against a seeded database.
    internal async Task RunAsync(CancellationToken ct)
    {
        // This scope serves the read, the claims and the plan checks. Each dispatch gets its own
        // scope below.
        await using var root = _scopes.CreateAsyncScope();
        var db = root.ServiceProvider.GetRequiredService<AppDbContext>();
        var entitlements = root.ServiceProvider.GetRequiredService<IEntitlementService>();

        // The time is read once, so every row in this pass is compared against the same cutoff.
        var now = DateTimeOffset.UtcNow;

        // Query filters are ignored (no HttpContext here), so a campaign whose business
        // is inactive or was removed is excluded explicitly and not fired.
        var due = await db.Campaigns.IgnoreQueryFilters().AsNoTracking()
            .Join(db.Businesses.IgnoreQueryFilters().AsNoTracking(),
                c => c.BusinessId, b => b.Id,
                (c, b) => new { c, b })
            .Where(x => x.c.ScheduledAtUtc != null
                        && x.c.ScheduledAtUtc <= now
                        && x.c.Status == CampaignStatus.Scheduled
                        && x.b.IsActive
                        && !x.b.IsDeleted)
            .OrderBy(x => x.c.ScheduledAtUtc)
            .Select(x => new { Id = x.c.Id, BusinessId = x.c.BusinessId, Name = x.c.Name, OwnerUserId = x.b.OwnerUserId })
            .Take(MaxPerPass)
            .ToListAsync(ct);

        // Each row is claimed before the plan check and before dispatch. A row that is skipped or
        // fails below stays in Draft and is never picked up by a later pass.
        foreach (var row in due)
        {
            // Claims the row by moving it from Scheduled to Draft; a row that is no longer
            // Scheduled updates nothing and is skipped.
            var claimed = await db.Campaigns.IgnoreQueryFilters()
                .Where(x => x.Id == row.Id && x.Status == CampaignStatus.Scheduled)
                .ExecuteUpdateAsync(s => s.SetProperty(x => x.Status, CampaignStatus.Draft), ct);
            // Zero rows means another pass or another instance already claimed it, or its status
            // changed after the read. Only the caller that moved it out of Scheduled goes on, so a
            // campaign is dispatched at most once per scheduling.
            if (claimed == 0)
                continue;

            // Send-on-date: a campaign whose owner's plan has no messaging feature
            // stays in Draft instead of firing with a capability the plan never sold.
            var smsOk = await entitlements.HasFeatureAsync(row.OwnerUserId, "sms", ct);
            // Either feature is enough. The marketing check runs only when sms is missing.
            if (!smsOk && !await entitlements.HasFeatureAsync(row.OwnerUserId, "marketing", ct))
            {
                _log.LogInformation("Scheduled campaign {CampaignId} left in Draft: the plan has no customer messaging.", row.Id);
                continue;
            }

            try
            {
                // The override is begun before the scope is created and ends only after that scope
                // is disposed. Everything resolved from the scope runs while it is active.
                using (TenantOverride.Begin(row.BusinessId))
                using (var scope = _scopes.CreateScope())
                {
                    var svc = scope.ServiceProvider.GetRequiredService<ICampaignService>();
                    var result = await svc.DispatchAsync(row.Id, ct);
                    // A failed result is only logged, not thrown.
                    if (result.IsFailure)
                        _log.LogWarning("Scheduled campaign {CampaignId} ({Name}) not sent: {Error}", row.Id, row.Name, result.Error.Message);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                // A failure is logged and the loop moves on, so one campaign cannot stop the rest
                // of the batch. The row is not returned to Scheduled here.
                _log.LogError(ex, "Scheduled campaign {CampaignId} failed for business {BusinessId}.", row.Id, row.BusinessId);
            }
        }
    }
}
