using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Campaign metrics, listing, click redirect and link rewriting.</summary>
public sealed partial class PlatformCampaignService : IPlatformCampaignService
{
    /// <summary>Fetches campaigns and maps them to DTOs with batched metric counts.</summary>
    private async Task<List<CampaignSummaryDto>> MapCampaignsAsync(IReadOnlyList<OutreachCampaign> campaigns, CancellationToken ct)
    {
        var ids = campaigns.Select(c => c.Id).ToList();
        // Skips the counts query when there are no campaigns; campaigns absent from the result get
        // the all-zero counts below.
        var counts = ids.Count == 0 ? new Dictionary<Guid, CampaignCounts>() : await GetCountsAsync(ids, ct);
        var empty = new CampaignCounts();
        return campaigns.Select(c =>
        {
            var k = counts.GetValueOrDefault(c.Id, empty);
            // Click rate is measured against started recipients, while the other rates use the
            // total recipient count.
            var rate = CampaignRules.Rate(k.Clicked, k.Started);
            return new CampaignSummaryDto(
                c.Id, c.Title, c.Slug, c.TargetUrl, c.LinkPath, c.ProposalId, c.LandingPage?.Name, c.CreatedAt,
                k.Total, k.Sent, k.Opened, k.Clicked, k.Started, k.Failed, rate, BounceCounts.Number(k.Bounced), BounceCounts.Number(k.SpamComplaint),
                k.Delivered, CampaignRules.Rate(k.Delivered, k.Total), CampaignRules.Rate(k.Opened, k.Total), CampaignRules.Rate(k.BookedCall, k.Total),
                CampaignRules.Rate(k.Confirmed, k.Total), CampaignRules.Rate(k.Won, k.Total),
                k.EmailClicked, k.SmsClicked, k.ChatOpened, k.UrlClicked, CampaignRules.Rate(k.UrlClicked, k.Total), k.LastActivityAt, c.DriftStatus);
        }).ToList();
    }

    /// <summary>Resolves a campaign click to a safe destination path.</summary>
    public async Task<string> ResolveClickPathAsync(Guid recipientId, CancellationToken ct = default)
    {
        var row = await _db.PlatformCampaignRecipients.AsNoTracking().Where(r => r.Id == recipientId)
            .Select(r => new { r.CampaignId }).FirstOrDefaultAsync(ct);
        // An unknown recipient id records nothing and still redirects to the dashboard.
        if (row is null) return "/dashboard";
        var now = DateTimeOffset.UtcNow;
        // Sets ClickedAtUtc only while it is still null, so the first click time is kept and
        // repeat clicks change nothing; done as one UPDATE, so concurrent clicks cannot overwrite
        // each other.
        await _db.PlatformCampaignRecipients.Where(r => r.Id == recipientId && r.ClickedAtUtc == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.ClickedAtUtc, now)
                .SetProperty(r => r.UpdatedAtUtc, now), ct);
        var destination = await _db.OutreachCampaigns.AsNoTracking()
            .Where(c => c.Id == row.CampaignId)
            .Select(c => c.LinkPath)
            .FirstOrDefaultAsync(ct);
        // A missing LinkPath or one that IsSafeLink rejects falls back to the dashboard, so the
        // redirect only ever goes to a vetted path.
        return destination is not null && CampaignRules.IsSafeLink(destination) ? destination : "/dashboard";
    }
}
