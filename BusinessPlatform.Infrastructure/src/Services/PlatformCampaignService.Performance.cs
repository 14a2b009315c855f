using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Platform-level outreach campaigns. Authoring and scheduling are synchronous
/// database work; sending runs on the shared campaign engine so every campaign type
/// uses the same channel fan-out, retry and claiming machinery.
///
/// Recipients are N rows per campaign rather than one, which is why this has its own
/// service rather than fitting the tenant audience model: a cohort can be tens of
/// thousands of accounts and must never be snapshotted as a single JSON column.
///
/// Every query here filters on no tenant id, and the context ignores their global
/// query filters by design (see <see cref="PlatformReconciliationService"/>) - this is
/// cross-tenant, operator-only data.
///
/// Offer attribution. An offer campaign mints ONE coupon per campaign and one click
/// link per recipient. The click URL carries the campaign id and the recipient id, and
/// that recipient id is what ties a redemption back to a campaign "on the clock": no
/// cookie, no fingerprint, and no boundary condition on whether a contact was
/// re-imported between the send and the click.
/// </summary>
public sealed partial class PlatformCampaignService : IPlatformCampaignService
{
    public async Task<List<CampaignSummaryDto>> CampaignPerformanceAsync(int take, CancellationToken ct)
    {
        // Two queries total, regardless of how many campaigns and recipients there are.
        var campaigns = await _db.OutreachCampaigns.AsNoTracking()
            .OrderByDescending(c => c.CreatedAtUtc).Take(take)
            .ToListAsync(ct);
        return await SummariesAsync(campaigns, ct);
    }

    /// <summary>The summaries of the given campaigns, in the order given, with their per-channel
    /// recipient counts.</summary>
    private async Task<List<CampaignSummaryDto>> SummariesAsync(IReadOnlyList<OutreachCampaign> campaigns, CancellationToken ct)
    {
        // The ids come from the campaigns already fetched, so the aggregation covers only those.
        var ids = campaigns.Select(c => c.Id).ToList();

        // One grouped aggregation over the recipient rows rather than a query per
        // campaign, bucketed per channel into sent, failed, skipped and pending.
        var counts = await _db.PlatformCampaignRecipients.AsNoTracking()
            .Where(r => ids.Contains(r.CampaignId))
            .GroupBy(r => r.CampaignId)
            .Select(g => new
            {
                g.Key,
                Clicked = g.Sum(r => r.ClickedAtUtc != null ? 1 : 0),
                WaSent = g.Sum(r => r.WhatsAppStatus == ChannelOutcome.Sent ? 1 : 0),
                WaSkipped = g.Sum(r => r.WhatsAppStatus == ChannelOutcome.Skipped ? 1 : 0),
                WaPending = g.Sum(r => r.WhatsAppStatus == ChannelOutcome.Pending ? 1 : 0),
                PushSent = g.Sum(r => r.PushStatus == ChannelOutcome.Sent ? 1 : 0),
                PushFailed = g.Sum(r => r.PushStatus == ChannelOutcome.Failed ? 1 : 0),
                PushSkipped = g.Sum(r => r.PushStatus == ChannelOutcome.Skipped ? 1 : 0),
                PushPending = g.Sum(r => r.PushStatus == ChannelOutcome.Pending ? 1 : 0),
                InSent = g.Sum(r => r.InAppStatus == ChannelOutcome.Sent ? 1 : 0),
                InFailed = g.Sum(r => r.InAppStatus == ChannelOutcome.Failed ? 1 : 0),
                InSkipped = g.Sum(r => r.InAppStatus == ChannelOutcome.Skipped ? 1 : 0),
                InPending = g.Sum(r => r.InAppStatus == ChannelOutcome.Pending ? 1 : 0),
                MailSent = g.Sum(r => r.EmailStatus == ChannelOutcome.Sent ? 1 : 0),
                MailFailed = g.Sum(r => r.EmailStatus == ChannelOutcome.Failed ? 1 : 0),
                MailSkipped = g.Sum(r => r.EmailStatus == ChannelOutcome.Skipped ? 1 : 0),
                MailPending = g.Sum(r => r.EmailStatus == ChannelOutcome.Pending ? 1 : 0),
                SmsSent = g.Sum(r => r.SmsStatus == ChannelOutcome.Sent ? 1 : 0),
                SmsFailed = g.Sum(r => r.SmsStatus == ChannelOutcome.Failed ? 1 : 0),
                SmsSkipped = g.Sum(r => r.SmsStatus == ChannelOutcome.Skipped ? 1 : 0),
                SmsPending = g.Sum(r => r.SmsStatus == ChannelOutcome.Pending ? 1 : 0),
            })
            .ToDictionaryAsync(x => x.Key, ct);

        return campaigns.Select(c =>
        {
            // A campaign with no recipient rows has no entry in the dictionary, so every count
            // falls back to 0.
            var n = counts.GetValueOrDefault(c.Id);
            return new CampaignSummaryDto(c.Id, c.Name, c.Category, c.AudienceKind, c.Status,
                c.Channels, c.ScheduledAtUtc, c.StartedAtUtc, c.CompletedAtUtc, c.RecipientCount,
                new ChannelCountsDto(n?.PushSent ?? 0, n?.PushFailed ?? 0, n?.PushSkipped ?? 0, n?.PushPending ?? 0),
                new ChannelCountsDto(n?.InSent ?? 0, n?.InFailed ?? 0, n?.InSkipped ?? 0, n?.InPending ?? 0),
                new ChannelCountsDto(n?.MailSent ?? 0, n?.MailFailed ?? 0, n?.MailSkipped ?? 0, n?.MailPending ?? 0),
                new ChannelCountsDto(n?.SmsSent ?? 0, n?.SmsFailed ?? 0, n?.SmsSkipped ?? 0, n?.SmsPending ?? 0),
                n?.Clicked ?? 0,
                c.CreatedAtUtc,
                new ChannelCountsDto(n?.WaSent ?? 0, 0, n?.WaSkipped ?? 0, n?.WaPending ?? 0),
                c.Error);
        }).ToList();
    }
}
