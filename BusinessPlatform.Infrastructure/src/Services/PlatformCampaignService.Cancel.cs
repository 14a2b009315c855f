using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Messaging;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformCampaignService : IPlatformCampaignService
{
    public async Task<Result<CampaignSummaryDto>> CancelAsync(Guid id, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;

        // Only a campaign that hasn't finished (Scheduled or Sending) can be cancelled. The status
        // check and the flip happen in one guarded statement, so a cancellation racing the worker
        // can't overwrite a campaign that a job has already moved on; zero rows means it had.
        var cancelled = await _db.OutreachCampaigns
        .Where(c => c.Id == id && (c.Status == PlatformCampaignStatus.Scheduled || c.Status == PlatformCampaignStatus.Sending))
        .ExecuteUpdateAsync(s => s
            .SetProperty(c => c.Status, PlatformCampaignStatus.Cancelled)
            .SetProperty(c => c.UpdatedAtUtc, now), ct);

        // The campaign is read after the update so the returned summary shows the Cancelled
        // status. ExecuteUpdateAsync bypasses the change tracker, so a tracked copy could hold
        // stale values.
        var campaign = await _db.OutreachCampaigns.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        // The not-found check must come first: a missing campaign also updates zero rows.
        if (campaign is null)
        {
            return Error.NotFound("Campaign not found.");
        }

        // The campaign exists but updated no rows, so it was no longer Scheduled or Sending.
        if (cancelled == 0)
        {
            return Error.Validation("This campaign has already finished.");
        }

        // Guarded statements for what's left, safe to run unconditionally: if anything
        // transitions a recipient after the campaign cancel above but before these run, the
        // predicate just matches nothing.
        _ = await _db.PlatformCampaignRecipients
        .Where(r => r.CampaignId == id && !r.IsDone)
        .ExecuteUpdateAsync(s => s.SetProperty(r => r.IsDone, true), ct);

        // Only pending WhatsApp sends are skipped. Sends already out keep their recorded outcome.
        _ = await _db.PlatformCampaignRecipients
        .Where(r => r.CampaignId == id && r.WhatsAppStatus == ChannelOutcome.Pending)
        .ExecuteUpdateAsync(s => s.SetProperty(r => r.WhatsAppStatus, ChannelOutcome.Skipped), ct);

        var summaries = await SummariesAsync([campaign], ct);
        return Result.Success(summaries[0]);
    }
}
