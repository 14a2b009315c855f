using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Desktop;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Application.Messaging;
using static BusinessPlatform.Infrastructure.Services.DayEndSummary;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Wakes once a <b>minute</b>, opens a scope and asks <see cref="ReminderService"/> to process what is due. The
/// cheap work runs on every wake; the heavier sweeps only run on their cadence slot. After the day-end summary
/// sweep, the pending day-end SMS are sent to each business owner, debiting SMS credits and refunding them when
/// the send fails.
/// </summary>
public sealed partial class ReminderSchedulerHostedService : BackgroundService
{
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

                using var logScope = SmsLogScope.Begin(SmsLogSource.Platform, ownerId, figures.BusinessId);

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
