/*
 * Runs a background loop that bills recurring invoice plans: one pass four minutes after start,
 * then one every thirty minutes. Each pass reads plans and businesses with query filters bypassed
 * to find tenants with an active plan due by tomorrow, then bills each tenant in its own scope
 * under that tenant's override, acting as the business owner. A failure in one tenant is logged
 * and the pass moves on. Cancellation ends the pass and the loop.
 */
namespace BusinessPlatform.Api.Common;

using BusinessPlatform.Application.Billing;
using BusinessPlatform.Domain.Billing;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// Scheduled sweep that auto-bills subscription plans. Each pass walks every
/// tenant that has a plan entering its billing window and runs a tenant-scoped run.
/// Runs once shortly after start-up and then every <see cref="Interval"/>.
/// </summary>
public sealed class RecurringBillingHostedService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);
    private IServiceScopeFactory scopes;
    private ILogger<RecurringBillingHostedService> log;

    public RecurringBillingHostedService(IServiceScopeFactory scopes, ILogger<RecurringBillingHostedService> log)
    {
        this.scopes = scopes;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        try
        {
            // Cancellation during the start-up delay returns before any timer is created.
            await Task.Delay(TimeSpan.FromMinutes(4), ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var timer = new PeriodicTimer(Interval);
        try
        {
            // The do-while runs the first pass at once and only then waits. A PeriodicTimer keeps
            // at most one pending tick, so a pass that overruns the interval does not queue extra
            // passes.
            do
            {
                try
                {
                    await RunAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other pass-level failure, such as the tenant query throwing, is logged
                    // and retried on the next tick.
                    log.LogWarning(ex, "Recurring billing pass failed; retrying next run.");
                }
            }
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
        }
        finally
        {
            timer.Dispose();
        }
    }

    internal async Task RunAsync(CancellationToken ct)
    {
        await using var outer = scopes.CreateAsyncScope();
        var db = outer.ServiceProvider.GetRequiredService<AppDbContext>();

        // Billable tenants only, decided from the raw plan rows (no tenant context yet):
        // skip disabled plans, terminated accounts and soft-deleted tenants.
        var horizon = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(1));
        // For example, at 23:00 UTC on the 10th the horizon is the 11th, so plans due up to the
        // 11th qualify. Distinct collapses several due plans of one business into a single entry.
        var tenants = await db.RecurringInvoices.IgnoreQueryFilters().AsNoTracking()
            .Join(db.Businesses.IgnoreQueryFilters().AsNoTracking(),
                r => r.BusinessId, b => b.Id, (r, b) => new { r, b })
            .Where(x => x.r.Status == Domain.Enums.RecurringStatus.Active &&
                        x.r.NextRunDate <= horizon && x.b.IsActive && !x.b.IsDeleted)
            .Select(x => new { x.r.BusinessId, x.b.OwnerUserId })
            .Distinct()
            .ToListAsync(ct);

        foreach (var tenant in tenants)
        {
            try
            {
                // Using declarations dispose in reverse order, so the scope is disposed before the
                // tenant override ends.
                using var _ = TenantOverride.Begin(tenant.BusinessId);
                await using var scope = scopes.CreateAsyncScope();
                var svc = scope.ServiceProvider.GetRequiredService<IRecurringBillingService>();
                var result = await svc.RunScheduledAsync(tenant.OwnerUserId, ct);
                // A non-success result is not logged here.
                if (result.IsSuccess && result.Value.InvoicesCreated > 0)
                {
                    log.LogInformation(
                        "Billed {Count} subscription invoice(s) for business {BusinessId}.",
                        result.Value.InvoicesCreated, tenant.BusinessId);
                }

                if (result.IsSuccess && result.Value.Failed > 0)
                {
                    log.LogWarning(
                        "{Count} subscription plan(s) could not be billed for business {BusinessId}; see each plan's last error.",
                        result.Value.Failed, tenant.BusinessId);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Rethrowing stops the remaining tenants, and ExecuteAsync then leaves its loop.
                throw;
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Recurring billing failed for business {BusinessId}.", tenant.BusinessId);
            }
        }
    }
}
