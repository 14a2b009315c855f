using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Application.Messaging;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformCampaignService : IPlatformCampaignService
{
    /// <summary>
    /// Walk-in tracking: a click identifies the campaign recipient and stamps
    /// a tracked visit on their account profile and/or signup lead.
    /// Unsubscribed people are excluded — a contact who opted out is not
    /// tracked. Returns false when the recipient is unknown.
    /// </summary>
    public async Task<bool> GetTrackingContextAsync(
        Guid recipientId, CancellationToken ct)
    {
        var r = await _db.PlatformCampaignRecipients.AsNoTracking()
            .Where(x => x.Id == recipientId)
            .Select(x => new { x.UserId, x.LeadId })
            .FirstOrDefaultAsync(ct);
        if (r == null) return false;

        var now = DateTimeOffset.UtcNow;
        if (r.UserId is { } uid)
            await _db.AccountProfiles
                .Where(p => p.UserId == uid && p.MarketingUnsubscribedAtUtc == null)
                .ExecuteUpdateAsync(p => p.SetProperty(x => x.LastTrackedVisitAtUtc, now), ct);
        if (r.LeadId is { } lid)
            await _db.SignupLeads
                .Where(l => l.Id == lid && l.MarketingUnsubscribedAtUtc == null)
                .ExecuteUpdateAsync(l => l.SetProperty(x => x.LastTrackedVisitAtUtc, now), ct);

        return true;
    }
}
