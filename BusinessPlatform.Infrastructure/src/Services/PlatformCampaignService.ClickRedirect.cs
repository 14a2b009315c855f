/*
 * Records a recipient's first click on a campaign link and returns where to send them. It looks up
 * the recipient's campaign, stamps the click time, then reads the campaign's link path, falling
 * back to "/dashboard" at each miss.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Campaign click redirect.</summary>
public sealed partial class PlatformCampaignService : IPlatformCampaignService
{
    /// <summary>Resolves a campaign click to a safe destination path.</summary>
    public async Task<string> RegisterClickAsync(Guid recipientId, CancellationToken ct = default)
    {
        var row = await _db.PlatformCampaignRecipients.AsNoTracking().Where(r => r.Id == recipientId)
            .Select(r => new { r.CampaignId }).FirstOrDefaultAsync(ct);
        // An unknown recipient id gets the fallback without any write.
        if (row is null) return "/dashboard";
        var now = DateTimeOffset.UtcNow;
        // The null filter keeps only the first click's time, since later clicks match no row.
        // ExecuteUpdateAsync writes directly in the database without loading or tracking the row.
        await _db.PlatformCampaignRecipients.Where(r => r.Id == recipientId && r.ClickedAtUtc == null)
            .ExecuteUpdateAsync(s => s
                .SetProperty(r => r.ClickedAtUtc, now), ct);
        // A campaign with no matching row yields null here.
        var destination = await _db.OutreachCampaigns.AsNoTracking()
            .Where(c => c.Id == row.CampaignId)
            .Select(c => c.LinkPath)
            .FirstOrDefaultAsync(ct);
        // A link path is returned only if CampaignRules.IsSafeLink accepts it.
        return destination is not null && CampaignRules.IsSafeLink(destination) ? destination : "/dashboard";
    }
}
