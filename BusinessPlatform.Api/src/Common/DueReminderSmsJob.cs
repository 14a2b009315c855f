using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Common;

/// <summary>The daily automatic SMS reminders for invoices falling due. They are plan-gated on the SMS
/// feature of the business's owner, and they fire only between 09:00 and 21:00 (UTC+6). A rule is picked
/// up once its send hour has been reached and is claimed for the day. Its business is then processed
/// inside a <see cref="BusinessPlatform.Infrastructure.Tenancy.TenantOverride"/>, and the reminder work
/// runs in a fresh scope.</summary>
internal static class DueReminderSmsJob
{
    private const int FirstHour = 9;
    /// <summary>
    /// Inclusive: hour 20 still runs, so sending stops at 21:00 local time.
    /// </summary>
    private const int LastHour = 20;
    private const int MaxBusinessesPerPass = 200;

    public static async Task RunAsync(IServiceScopeFactory scopes, AppDbContext db, IEntitlementService entitlements, ILogger log, CancellationToken ct)
    {
        var localNow = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(6));
        var hour = localNow.Hour;
        if (hour < FirstHour || hour > LastHour)
        {
            return;
        }

        // Uses the UTC+6 wall date, so "today" turns over at local midnight.
        var today = DateOnly.FromDateTime(localNow.DateTime);

        // Query filters are bypassed because no tenant is set yet; the job scans every business
        // and sets the tenant per rule later.
        var pending = await db.DueReminderRules.IgnoreQueryFilters().AsNoTracking()
            .Join(db.Businesses.IgnoreQueryFilters().AsNoTracking(),
                r => r.BusinessId,
                b => b.Id,
                (r, b) => new { r, b })
            .Where(x => x.r.Enabled && x.r.SendHour <= hour && (x.r.LastRunOn == null || x.r.LastRunOn < today) &&
                        x.b.IsActive && !x.b.IsDeleted)
            .OrderBy(x => x.r.LastRunOn).ThenBy(x => x.r.Id)
            .Select(x => new { x.r.Id, x.r.BusinessId, x.b.OwnerUserId })
            .Take(MaxBusinessesPerPass)
            .ToListAsync(ct);

        foreach (var t in pending)
        {
            var due = db.DueReminderRules.IgnoreQueryFilters()
                .Where(r => r.Id == t.Id && (r.LastRunOn == null || r.LastRunOn < today));
            // The conditional update is the claim: only one instance can move LastRunOn from
            // before today to today, so a rule is sent at most once per local day even when passes
            // overlap.
            var claimed = await due.ExecuteUpdateAsync(s => s.SetProperty(r => r.LastRunOn, today), ct);
            if (claimed == 0)
            {
                continue; // another instance claimed it first
            }

            // The entitlement check comes after the claim, so a rule without SMS is still marked
            // for today and is not checked again until tomorrow.
            if (!await entitlements.HasFeatureAsync(t.OwnerUserId, "sms", ct))
            {
                continue; // not on a Plan with SMS — nothing to send, and not a failure to retry
            }

            try
            {
                using var tenantOverride = TenantOverride.Begin(t.BusinessId);
                using var scope = scopes.CreateScope();
                await scope.ServiceProvider.GetRequiredService<IDueReminderService>().RunAsync(today, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                log.LogError(ex, "Automatic due reminders failed for business {BusinessId}.", t.BusinessId);
            }
        }
    }
}
