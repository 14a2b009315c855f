/*
 * Builds the platform's campaign list with delivery totals for each channel. Campaigns are read
 * first, newest first. One grouped query over recipient rows then counts each channel's status
 * values and the clicks for each campaign. The two results are joined in memory by campaign id,
 * and a campaign with no recipient rows gets zero for every count. Both queries are read-only and
 * skip change tracking.
 */
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Messaging;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Platform campaign service (<see cref="IPlatformCampaignService"/>).
/// Lists <see cref="OutreachCampaign"/> rows together with per-channel delivery
/// counts aggregated from their <see cref="PlatformCampaignRecipient"/> rows.
/// </summary>
public sealed partial class PlatformCampaignService : IPlatformCampaignService
{
    /// <summary>
    /// Database context that both queries run against; it is assigned outside this file.
    /// </summary>
    private readonly ApplicationDbContext _db;

    // -----------------------------------------------------------------
    // Campaigns
    // -----------------------------------------------------------------
    public async Task<IReadOnlyList<CampaignSummaryDto>> ListCampaignsAsync(CancellationToken ct)
    {
        var campaigns = await _db.OutreachCampaigns
            .AsNoTracking()
            .OrderByDescending(c => c.CreatedAt)
            .ToListAsync(ct);
        // Returning early skips the recipient query when there are no campaigns to count.
        if (campaigns.Count == 0) return [];

        var ids = campaigns.Select(c => c.Id).ToList();
        // Contains over the id list becomes an SQL IN filter. Grouping by CampaignId and counting
        // each status lets the database compute every total in one query instead of loading
        // recipient rows. Each recipient row adds to one count per channel, for example push Sent
        // and email Pending. Clicked counts the rows that have a click time set.
        var counts = await _db.PlatformCampaignRecipients.AsNoTracking()
            .Where(r => ids.Contains(r.CampaignId))
            .GroupBy(r => r.CampaignId)
            .Select(g => new
            {
                g.Key,
                PushSent    = g.Count(r => r.PushStatus == CampaignPushStatus.Sent),
                PushFailed  = g.Count(r => r.PushStatus == CampaignPushStatus.Failed),
                PushSkipped = g.Count(r => r.PushStatus == CampaignPushStatus.Skipped),
                PushPending = g.Count(r => r.PushStatus == CampaignPushStatus.Pending),
                InSent      = g.Count(r => r.InAppStatus == CampaignInAppStatus.Sent),
                InFailed    = g.Count(r => r.InAppStatus == CampaignInAppStatus.Failed),
                InSkipped   = g.Count(r => r.InAppStatus == CampaignInAppStatus.Skipped),
                InPending   = g.Count(r => r.InAppStatus == CampaignInAppStatus.Pending),
                MailSent    = g.Count(r => r.EmailStatus == CampaignEmailStatus.Sent),
                MailFailed  = g.Count(r => r.EmailStatus == CampaignEmailStatus.Failed),
                MailSkipped = g.Count(r => r.EmailStatus == CampaignEmailStatus.Skipped),
                MailPending = g.Count(r => r.EmailStatus == CampaignEmailStatus.Pending),
                SmsSent     = g.Count(r => r.SmsStatus == CampaignSmsStatus.Sent),
                SmsFailed   = g.Count(r => r.SmsStatus == CampaignSmsStatus.Failed),
                SmsSkipped  = g.Count(r => r.SmsStatus == CampaignSmsStatus.Skipped),
                SmsPending  = g.Count(r => r.SmsStatus == CampaignSmsStatus.Pending),
                WaSent      = g.Count(r => r.WhatsAppStatus == CampaignWhatsAppStatus.Sent),
                WaSkipped   = g.Count(r => r.WhatsAppStatus == CampaignWhatsAppStatus.Skipped),
                WaPending   = g.Count(r => r.WhatsAppStatus == CampaignWhatsAppStatus.Pending),
                Clicked     = g.Count(r => r.ClickedAtUtc != null),
            })
            .ToDictionaryAsync(x => x.Key, ct);

        // The output keeps the newest-first CreatedAt order of the first query.
        return campaigns.Select(c =>
        {
            // A missing dictionary entry means the campaign has no recipient rows, so k stays null
            // and each ?? 0 below gives zero.
            counts.TryGetValue(c.Id, out var k);
            // Argument order must match the positional CampaignSummaryDto constructor. The counts
            // run push, in-app, email, SMS, WhatsApp, then clicks.
            return new CampaignSummaryDto(
                c.Id, c.OrganisationId, c.Subject, c.Status, c.AudienceFilterJson, c.ScheduledAt,
                c.CreatedAt, CampaignRecipientService.StatusName(c.Status),
                k?.PushSent ?? 0, k?.PushFailed ?? 0, k?.PushSkipped ?? 0, k?.PushPending ?? 0,
                k?.InSent ?? 0, k?.InFailed ?? 0, k?.InSkipped ?? 0, k?.InPending ?? 0,
                k?.MailSent ?? 0, k?.MailFailed ?? 0, k?.MailSkipped ?? 0, k?.MailPending ?? 0,
                k?.SmsSent ?? 0, k?.SmsFailed ?? 0, k?.SmsSkipped ?? 0, k?.SmsPending ?? 0,
                k?.WaSent ?? 0, k?.WaSkipped ?? 0, k?.WaPending ?? 0, k?.Clicked ?? 0);
        }).ToList();
    }
}
