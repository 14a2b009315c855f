/*
 * Stores campaigns and sends them through the notification service. Creation checks the name, the
 * template, the channel match and the schedule time, then saves a Draft or Scheduled campaign with
 * its audience filter stored as JSON. Dispatch builds the audience from active parties that are
 * not the system walk-in, saves the campaign as Running before sending, then adds one recipient
 * row per logged party and settles on Completed or Draft. An exception or failed result from the
 * send puts the campaign back to Draft so it can be dispatched again.
 */
using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Campaign persistence and dispatch.</summary>
public sealed class CampaignService : ICampaignService
{
    private readonly AppDbContext _db;
    private readonly INotificationService _notifications;

    public CampaignService(AppDbContext db, INotificationService notifications)
    {
        _db = db;
        _notifications = notifications;
    }

    /// <summary>
    /// Lists newest first, and the recipient count is computed in the query, so a campaign that has
    /// not been dispatched shows 0.
    /// </summary>
    public async Task<IReadOnlyList<CampaignDto>> ListAsync(CancellationToken ct) =>
        await _db.Campaigns.AsNoTracking()
            .OrderByDescending(c => c.CreatedAtUtc)
            .Select(c => new CampaignDto(
                c.Id, c.Name, c.Channel, c.TemplateId, c.Status, c.ScheduledAtUtc, c.Recipients.Count))
            .ToListAsync(ct);

    public async Task<Result<CampaignDto>> CreateAsync(CreateCampaign input, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(input.Name))
            return Error.Validation("Campaign name is required.");

        var template = await _db.NotificationTemplates.AsNoTracking()
            .FirstOrDefaultAsync(t => t.Id == input.TemplateId, ct);
        if (template is null)
            return Error.Validation("Template not found.");
        if (template.Channel != input.Channel)
            return Error.Validation("Template channel does not match the campaign channel.");
        // Only a time strictly after now is accepted; a null schedule makes the campaign a Draft
        // that is dispatched by hand.
        if (input.ScheduledAtUtc is { } scheduled && scheduled <= DateTimeOffset.UtcNow)
            return Error.Validation("Pick a time in the future to schedule the campaign, or leave it empty to send it yourself.");

        // The audience kind is stored as its integer enum value, or null to target every kind, so
        // DispatchAsync can rebuild the filter later.
        var campaign = new Campaign
        {
            Name = input.Name.Trim(),
            Channel = input.Channel,
            TemplateId = input.TemplateId,
            Status = input.ScheduledAtUtc is null ? CampaignStatus.Draft : CampaignStatus.Scheduled,
            ScheduledAtUtc = input.ScheduledAtUtc,
            SegmentJson = JsonSerializer.Serialize(new Segment(input.AudienceKind.HasValue ? (int)input.AudienceKind.Value : null)),
        };
        _db.Campaigns.Add(campaign);
        await _db.SaveChangesAsync(ct);

        // The count is 0 because recipient rows are only added at dispatch.
        return Result.Success(new CampaignDto(
            campaign.Id, campaign.Name, campaign.Channel, campaign.TemplateId,
            campaign.Status, campaign.ScheduledAtUtc, 0));
    }

    public async Task<Result<CampaignDto>> DispatchAsync(Guid id, CancellationToken ct)
    {
        var campaign = await _db.Campaigns.Include(c => c.Recipients)
            .FirstOrDefaultAsync(c => c.Id == id, ct);
        if (campaign is null)
            return Error.NotFound("Campaign not found.");
        // Only Completed and Running are refused here; Running is what stops a second dispatch
        // that starts while the first is still sending.
        if (campaign.Status is CampaignStatus.Completed or CampaignStatus.Running)
            return Error.Conflict("Campaign has already been dispatched.");
        if (campaign.TemplateId is null)
            return Error.Validation("Campaign has no template.");

        // A missing segment, or one that deserializes to null, falls back to no kind filter, so
        // every active party is targeted.
        var segment = campaign.SegmentJson is null
            ? new Segment(null)
            : JsonSerializer.Deserialize<Segment>(campaign.SegmentJson) ?? new Segment(null);

        IQueryable<Party> parties = _db.Parties.AsNoTracking().Where(p => p.IsActive && !p.IsSystemWalkIn);
        if (segment.Kind is { } kind)
            parties = parties.Where(p => (int)p.Kind == kind);

        var audience = await parties.ToListAsync(ct);

        // Mark Running so a concurrent dispatch cannot double-send.
        campaign.Status = CampaignStatus.Running;
        // Saved before sending so another dispatch that loads the campaign afterwards sees Running
        // and is rejected as a conflict.
        await _db.SaveChangesAsync(ct);

        // TemplateId is known to be non-null from the check above; an exception from SendBulkAsync
        // resets the status in the helper and is rethrown.
        var bulk = await RevertToDraftOnErrorAsync(campaign, () => _notifications.SendBulkAsync(
            campaign.Channel, campaign.TemplateId.Value, audience.Select(p => p.Id).ToList(), campaign.Id, ct));

        if (bulk.IsFailure)
        {
            campaign.Status = CampaignStatus.Draft;
            // CancellationToken.None lets the revert to Draft be saved even if the caller's token
            // is already cancelled.
            await _db.SaveChangesAsync(CancellationToken.None);
            return Result.Failure<CampaignDto>(bulk.Error!);
        }

        // Recipient rows come from the log ids the send returned, not from the loaded audience; a
        // party listed in FailedPartyIds is stored as Failed, any other as Queued.
        var failed = bulk.Value!.FailedPartyIds.ToHashSet();
        foreach (var (partyId, logId) in bulk.Value.LogIdByPartyId)
        {
            campaign.Recipients.Add(new CampaignRecipient
            {
                PartyId = partyId,
                NotificationLogId = logId,
                Status = failed.Contains(partyId) ? NotificationStatus.Failed : NotificationStatus.Queued,
            });
        }

        // Complete only when something actually went out; a campaign where
        // every delivery failed reads as Draft so it can be retried.
        var allFailed = bulk.Value.Sent == 0 && bulk.Value.Failed > 0;
        // For example, Sent 0 and Failed 3 gives Draft and a validation error, while Sent 0 and
        // Failed 0, as with an empty audience, gives Completed.
        campaign.Status = allFailed ? CampaignStatus.Draft : CampaignStatus.Completed;
        await _db.SaveChangesAsync(CancellationToken.None);

        if (allFailed)
            return Error.Validation(bulk.Value.FirstError ?? "The campaign could not be sent to anyone.");

        return Result.Success(new CampaignDto(
            campaign.Id, campaign.Name, campaign.Channel, campaign.TemplateId,
            campaign.Status, campaign.ScheduledAtUtc, campaign.Recipients.Count));
    }

    /// <summary>The audience a campaign was built for, as stored in SegmentJson.</summary>
    private sealed record Segment(int? Kind);

    /// <summary>
    /// Runs the send and, on any exception, sets the campaign to Draft, saves it without a token so
    /// the save is not cancelled, then rethrows the original exception.
    /// </summary>
    private async Task<T> RevertToDraftOnErrorAsync<T>(Campaign campaign, Func<Task<T>> send)
    {
        try
        {
            return await send();
        }
        catch
        {
            campaign.Status = CampaignStatus.Draft;
            await _db.SaveChangesAsync(CancellationToken.None);
            throw;
        }
    }
}
