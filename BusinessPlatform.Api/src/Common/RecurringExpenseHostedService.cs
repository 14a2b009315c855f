/*
 * Runs a background loop that waits three minutes after startup, then every 30 minutes posts
 * auto-posted recurring expenses that are due by tomorrow (UTC). Each pass opens a scope and runs
 * one query across all tenants to find the businesses with due expenses and their owners. For each
 * business it checks the owner's entitlement, then posts inside a tenant override with a fresh
 * scope. Failures are logged per business and per pass, and cancellation ends the loop.
 */
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Common;

/// <summary>Posts due recurring business expenses about a day ahead of schedule.
/// Runs for every business that has auto-posted expenses due.</summary>
public sealed class RecurringExpenseHostedService : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromMinutes(30);

    private IServiceScopeFactory scopes;
    private ILogger<RecurringExpenseHostedService> log;

    public RecurringExpenseHostedService(IServiceScopeFactory scopes, ILogger<RecurringExpenseHostedService> log)
    {
        this.scopes = scopes;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Stagger after the other hosted services.
        try { await Task.Delay(TimeSpan.FromMinutes(3), ct); }
        catch (OperationCanceledException) { return; }

        using var timer = new PeriodicTimer(Interval);
        // A do-while runs the first pass right after the startup delay instead of waiting 30
        // minutes for the first tick.
        do
        {
            try { await RunAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { log.LogWarning(ex, "Recurring expense pass failed; retrying next run."); }
        }
        while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false));
    }

    internal async Task RunAsync(CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        var entitlement = scope.ServiceProvider.GetRequiredService<IEntitlementService>();

        // Horizon a day ahead.
        var horizon = DateOnly.FromDateTime(DateTime.UtcNow.AddDays(1));

        // IgnoreQueryFilters lifts the EF Core global filters so this query spans every tenant.
        // Distinct collapses the rows to one per business and owner, so three due expenses in one
        // business yield one entry.
        var pairs = await db.RecurringExpenses.IgnoreQueryFilters().AsNoTracking()
            .Join(db.Businesses.IgnoreQueryFilters().AsNoTracking(), r => r.BusinessId, b => b.Id,
                (r, b) => new { r, b })
            .Where(x => x.r.AutoPost && x.r.IsActive && !x.r.IsDeleted
                        && x.r.NextDueDate <= horizon && x.b.IsActive && !x.b.IsDeleted)
            .Select(x => new { x.r.BusinessId, x.b.OwnerUserId })
            .Distinct()
            .ToListAsync(ct);

        foreach (var group in pairs)
        {
            try
            {
                // Entitlement follows the business owner's subscription.
                var e = await entitlement.GetForUserAsync(group.OwnerUserId, ct);
                // An owner with no subscription is not skipped. Only an owner whose subscription
                // lacks active access or the "expenses" feature is skipped.
                if (e.HasSubscription && (!e.IsActiveAccess || !e.Features.Contains("expenses")))
                    continue;

                // The override is begun before the inner scope and disposed after it, because
                // using declarations dispose in reverse order.
                using var _ = TenantOverride.Begin(group.BusinessId);
                await using var inner = scopes.CreateAsyncScope();
                var posted = await inner.ServiceProvider
                    .GetRequiredService<IRecurringExpenseService>()
                    .PostDueAsync(ct);

                if (posted > 0)
                    log.LogInformation("Posted {Count} monthly expense(s) for business {BusinessId}.",
                        posted, group.BusinessId);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Rethrowing cancellation ends the whole pass instead of moving on to the next
                // business.
                throw;
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Recurring expenses failed for business {BusinessId}.", group.BusinessId);
            }
        }
    }
}
