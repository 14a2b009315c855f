/*
 * Builds two admin reports from `_db`. The activation funnel counts tenant subscriptions,
 * enquiries and password reset tokens created within a trailing window. The channel report counts
 * completed SMS usages per channel over the last 90 days. Each query loads only the needed columns
 * or counts, and the remaining counting and grouping happens in memory with LINQ.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Entities;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using NpgsqlTypes;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformAdminService : IPlatformAdminService
{
    public async Task<ActivationFunnelDto> GetActivationFunnelAsync(TimeSpan window, CancellationToken cancellationToken = default)
    {
        // The cutoff is inclusive; a 30-day window yields rows created at or after exactly 30 days
        // before now.
        var cutoff = DateTimeOffset.UtcNow.Add(-window);

        // The three queries are awaited one after another because a single DbContext does not
        // support concurrent operations.
        var subs = await _db.Subscriptions.AsNoTracking()
            .Where(s => s.CreatedAt >= cutoff && s.TenantId != (Guid?)null)
            .Select(s => new { s.Plan, s.Status })
            .ToListAsync(cancellationToken);

        var enquiries = await _db.Enquiries.AsNoTracking()
            .Where(e => e.CreatedAt >= cutoff)
            .Select(e => new { e.EnquirySource, e.Status })
            .ToListAsync(cancellationToken);

        var resetTokensIssued = await _db.PasswordResetTokens.AsNoTracking()
            .Where(t => t.CreatedAt >= cutoff)
            .CountAsync(cancellationToken);

        // The plan is passed as an int and cast back to SubscriptionPlan. When paidOnly is true,
        // only Trial status is excluded, so a Cancelled Basic subscription still counts toward
        // PaidBasic.
        int C(int planRank, bool paidOnly) => subs.Count(s =>
            s.Plan == (SubscriptionPlan)planRank && (!paidOnly || s.Status != SubscriptionStatus.Trial));

        // A null status counts every enquiry from the source regardless of its status.
        int E(EnquirySource source, EnquiryStatus? status = null) => enquiries.Count(e =>
            e.EnquirySource == source && (status is null || e.Status == status));

        // FullWizardProfileCompleted adds the four plan counts without a status filter.
        // TrialConverted, by contrast, excludes the Trial, DemoDeclined and Cancelled statuses and
        // only covers the three paid plans.
        return new ActivationFunnelDto(
            window,
            Contact: E(EnquirySource.Contact),
            ContactAccepted: E(EnquirySource.Contact, EnquiryStatus.Accepted),
            DemoTryRequests: E(EnquirySource.SelfServeDemo),
            DemoTryAccepted: E(EnquirySource.SelfServeDemo, EnquiryStatus.Accepted),
            SubscribeWizardStarted: E(EnquirySource.CreateTenant),
            ResetTokensIssued: resetTokensIssued,
            FullWizardProfileCompleted: C((int)SubscriptionPlan.Basic, false) + C((int)SubscriptionPlan.Standard, false) + C((int)SubscriptionPlan.Premium, false) + C((int)SubscriptionPlan.Trial, false),
            PaidBasic: C((int)SubscriptionPlan.Basic, true),
            PaidStandard: C((int)SubscriptionPlan.Standard, true),
            PaidPremium: C((int)SubscriptionPlan.Premium, true),
            TrialConverted: subs.Count(s => s.Status != SubscriptionStatus.Trial && s.Status != SubscriptionStatus.DemoDeclined && s.Status != SubscriptionStatus.Cancelled && (s.Plan == SubscriptionPlan.Basic || s.Plan == SubscriptionPlan.Standard || s.Plan == SubscriptionPlan.Premium)));
    }

    public async Task<ChannelStatsDto> GetChannelStatsAsync(CancellationToken ct = default)
    {
        // The comparison below is inclusive, so today plus the 90 previous dates are covered, 91
        // calendar days in all.
        var ninetyDaysAgo = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(-90);

        // Grouping runs in the database and returns one row per date and channel with its
        // completed count.
        var rows = await _db.SmsUsages
            .Where(u => u.Status == SmsUsageStatus.Completed
                && u.UsageDate >= ninetyDaysAgo)
            .GroupBy(u => new { u.UsageDate, u.Channel })
            .Select(g => new { g.Key.UsageDate, g.Key.Channel, Count = g.Count() })
            .ToListAsync(ct);

        // Totals are summed from the daily rows, so a channel with no completed usage in range is
        // absent rather than zero.
        var totalCounts = rows.GroupBy(r => r.Channel)
            .Select(g => new ChannelUsageDto(g.Key, g.Sum(r => r.Count)))
            .ToList();

        var dailyBreakdown = rows.Select(r => new ChannelDayDto(r.UsageDate, r.Channel, r.Count))
            .ToList();

        return new ChannelStatsDto(totalCounts, dailyBreakdown);
    }
}
