using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Desktop;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Infrastructure.Jobs;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Infrastructure.Services.DayEndSummary;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Wakes once a <b>minute</b>, opens a scope and asks <see cref="ReminderService"/> to process what is due. The
/// cheap work runs on every wake; the heavier sweeps only run on their cadence slot. After the day-end summary
/// sweep, the pending day-end SMS are sent to each business owner, debiting SMS credits and refunding them when
/// the send fails.
/// </summary>
public sealed partial class ReminderSchedulerHostedService : BackgroundService
{
    /// <summary>Owner per business and directory accounts by user id.</summary>
    private sealed record PermissionIndex(
        IReadOnlyDictionary<Guid, Guid> OwnerByBusiness,
        IReadOnlyDictionary<Guid, DirectoryAccount> AccountById);

    private readonly IServiceScopeFactory _scopes;
    private readonly ILogger<ReminderSchedulerHostedService> _log;

    public ReminderSchedulerHostedService(IServiceScopeFactory scopes, ILogger<ReminderSchedulerHostedService> log)
    {
        _scopes = scopes;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // Let the host finish starting before the first wake (keeps the cold-start off any request path).
        try { await Task.Delay(TimeSpan.FromSeconds(20), ct); } catch (OperationCanceledException) { return; }

        while (!ct.IsCancellationRequested)
        {
            try
            {
                var now = DateTime.UtcNow;
                var slot = M11ManagerReminderJob.NextRunUtc(now);
                using var scope = _scopes.CreateScope();
                var reminders = scope.ServiceProvider.GetRequiredService<ReminderService>();

                await reminders.DrainRequestQueueAsync(slot, ct);                                         // cheap, every minute
                if (now.Minute * 60 + now.Second < 5) await reminders.RetentionSweepAsync(ct);            // ~once per hour
                await reminders.PermissionExpirySweepAsync(slot, ct);                                     // cheap (narrow query), every minute

                // The user-date sweeps walk every active business, so they only run on their cadence slot.
                if (now == slot)
                {
                    await reminders.BirthdaySweepAsync(slot, ct);
                    await reminders.AppraisalDueSweepAsync(slot, ct);
                    await reminders.ProbationEndingSweepAsync(slot, ct);
                    await reminders.ContractEndingSweepAsync(slot, ct);
                    await reminders.PaymentRemindersSweepAsync(slot, ct);
                    await reminders.DayEndSummarySweepAsync(slot, ct);
                    var daySends = await reminders.GetPendingDayEndSmsAsync(now, ct);
                    if (daySends.Count > 0)
                        await DispatchDayEndSmsAsync(daySends, scope.ServiceProvider.GetRequiredService<AppDbContext>(), ct, scope.ServiceProvider);
                }

                // Expired deletion holds: one global query, idempotent (re-running finds nothing extra).
                await scope.ServiceProvider.GetRequiredService<DeletionService>().PurgeExpiredAsync(ct);

                if (now == slot)
                {
                    await reminders.StorageLowSweepAsync(slot, ct);
                    await reminders.CreditLowSweepAsync(slot, ct);
                    await reminders.PlanExpiringSweepAsync(slot, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                _log.LogError(ex, "Reminder scheduler tick failed — will retry next wake.");
            }

            try { await Task.Delay(TimeSpan.FromMinutes(1), ct); } catch (OperationCanceledException) { break; }
        }
    }

    private async Task DispatchDayEndSmsAsync(
        List<(Figures, string)> sends, AppDbContext db, CancellationToken ct, IServiceProvider sp)
    {
        var ids = sends.Select(s => s.Item1.BusinessId).ToList();
        var owners = await db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => ids.Contains(b.Id))
            .Select(b => new { b.Id, b.OwnerUserId })
            .ToDictionaryAsync(b => b.Id, b => b.OwnerUserId, ct);

        var accounts = await sp.GetRequiredService<IUserDirectory>()
            .GetAccountsAsync(owners.Values.Distinct().ToList(), ct);

        var entitlements = sp.GetRequiredService<BusinessPlatform.Application.Subscriptions.IEntitlementService>();
        var credits = sp.GetRequiredService<BusinessPlatform.Application.Messaging.ISmsCreditService>();
        var sms = sp.GetRequiredService<BusinessPlatform.Sms.ISmsSender>();

        if (!sms.IsConfigured) return;

        foreach (var (figures, message) in sends)
        {
            Guid? chargedOwner = null;
            int charged = 0;
            try
            {
                if (!owners.TryGetValue(figures.BusinessId, out var ownerId)) continue;
                if (!accounts.TryGetValue(ownerId, out var account) || string.IsNullOrWhiteSpace(account.Phone)) continue;
                if (!await entitlements.HasFeatureAsync(ownerId, "sms", ct)) continue;

                var segments = SmsSegments.Count(message);
                if (!await credits.TryDebitAsync(ownerId, segments, ct)) continue;
                charged = segments;
                chargedOwner = ownerId;

                using var logScope = SmsLogScope.Begin(SmsLogSource.System, ownerId, figures.BusinessId);

                var result = await sms.SendAsync(new SmsMessage(account.Phone!, message), ct);
                if (!result.Success)
                {
                    await credits.RefundAsync(ownerId, segments, ct);
                    charged = 0; // already refunded, don't refund again on outer failure
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex)
            {
                _log.LogError(ex, "Day-end summary SMS failed for business {BusinessId}.", figures.BusinessId);
                if (chargedOwner is Guid owner && charged > 0)
                {
                    try { await credits.RefundAsync(owner, charged, CancellationToken.None); }
                    catch (Exception refundEx) { _log.LogError(refundEx, "Day-end SMS refund failed."); }
                }
            }
        }
    }
}
