/*
 * Creates outreach campaigns idempotently and lists one page of a campaign's recipients.
 * CreateAsync first looks for a campaign with the same client request id and returns its summary
 * if one exists. Otherwise it normalizes and validates the input, converts an optional local
 * schedule to UTC, lets WithOfferAsync rewrite the input, and inserts a Scheduled row. A
 * PostgreSQL unique violation (23505) on save is answered with the row that was already stored.
 * ListRecipientsAsync filters by outcome and search text, counts the result, then pages it by Id.
 */
using System.Linq.Expressions;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformCampaignService : BusinessPlatform.Application.Messaging.IPlatformCampaignService
{
    /// <summary>
    /// Every successful path returns element [0] of SummariesAsync over a one-element array: the
    /// existing row, the conflicting winner, or the newly saved row.
    /// </summary>
    public async Task<Result<CampaignSummaryDto>> CreateAsync(CreateCampaignInput input, Guid actorUserId, CancellationToken ct)
    {
        // Idempotency BEFORE normalization/validation: a retry of an already-scheduled campaign (the
        // client's at-least-once save path, or Apply clicked again off the same selection snapshot)
        // must return the existing row, never duplicate or fail validation.
        if (input.ClientRequestId == Guid.Empty) return Error.Validation("Missing request id.");
        var existing = await _db.OutreachCampaigns.AsNoTracking().FirstOrDefaultAsync(c => c.ClientRequestId == input.ClientRequestId, ct);
        if (existing is not null) return Result.Success((await SummariesAsync(new[] { existing }, ct))[0]);
        // The normalized input replaces the parameter, so Invalid and every later step see the
        // adjusted value.
        input = OneLanguageIsEnough(input);
        var invalid = Invalid(input);
        if (invalid is not null) return Error.Validation(invalid);

        var now = DateTimeOffset.UtcNow;
        var at = now;
        if (input.ScheduledAtLocal is { } local)
        {
            // The Kind is forced to Unspecified because the DateTimeOffset constructor rejects a
            // Utc or Local DateTime whose offset differs from the one supplied. The value is read
            // as wall-clock time at the CampaignRules.Dhaka offset.
            at = new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), CampaignRules.Dhaka).ToUniversalTime();
            // With now at 12:00 UTC, 11:57 is accepted and clamped to 12:00 below, but 11:54 is
            // rejected. Anything after now plus 90 days is also rejected.
            if (at < now.AddMinutes(-5)) return Error.Validation("The scheduled time has already passed.");
            if (at > now.AddDays(90)) return Error.Validation("Schedule at most 90 days ahead.");
            if (at < now) at = now;                               // a few minutes of clock drift
        }
        // WithOfferAsync may rewrite the input, so the row is built from the returned value and not
        // from the input as validated.
        var offered = await WithOfferAsync(input, at, ct);
        // A failure here returns before anything is added to the context.
        if (offered.IsFailure) return offered.Error;
        input = offered.Value;
        // Without ScheduledAtLocal, ScheduledAtUtc is the creation time. Any category that
        // IsMarketing rejects is stored as "service", and a blank TemplateKey is stored as null.
        var row = new OutreachCampaign
        {
            Name = input.Name.Trim(),
            Category = CampaignRules.IsMarketing(input.Category) ? "marketing" : "service",
            AudienceKind = CampaignAudience.IsLeads(input.Filter) ? "leads" : "accounts",
            FilterJson = System.Text.Json.JsonSerializer.Serialize(input.Filter, Json),
            Channels = input.Channels,
            Fallback = input.Fallback,
            TemplateKey = string.IsNullOrWhiteSpace(input.TemplateKey) ? null : input.TemplateKey.Trim(),
            TitleBn = input.TitleBn.Trim(), TitleEn = input.TitleEn.Trim(),
            BodyBn = input.BodyBn.Trim(), BodyEn = input.BodyEn.Trim(),
            LinkPath = input.LinkPath.Trim(),
            Status = PlatformCampaignStatus.Scheduled, ScheduledAtUtc = at,
            OverrideQuietHours = input.OverrideQuietHours, IgnoreFrequencyCap = input.IgnoreFrequencyCap,
            ClientRequestId = input.ClientRequestId,
            CreatedByUserId = actorUserId,
        };
        _db.OutreachCampaigns.Add(row);
        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23505" })
        {
            // Two concurrent creates with the same request id: the loser hits the unique index, not the
            // caller — return the winner's row.
            _db.ChangeTracker.Clear();
            // Clear drops the failed insert, so the query runs against a clean context. FirstAsync
            // expects the conflicting row to be present.
            var winner = await _db.OutreachCampaigns.AsNoTracking().FirstAsync(c => c.ClientRequestId == input.ClientRequestId, ct);
            return Result.Success((await SummariesAsync(new[] { winner }, ct))[0]);
        }

        // The summary is built from the same row instance that was just saved.
        return Result.Success((await SummariesAsync(new[] { row }, ct))[0]);
    }

    /// <summary>
    /// Returns the total count of matching recipients together with one ordered page of them.
    /// </summary>
    public async Task<PagedResult<CampaignRecipientRowDto>> ListRecipientsAsync(Guid id, string? outcome, PageRequest page, CancellationToken ct)
    {
        // The outcome is trimmed and lower-cased, and null or unknown values leave the query
        // unfiltered. Sent, failed and skipped match when any of the five channels has that
        // verdict, so one recipient can appear under several outcomes.
        var query = _db.PlatformCampaignRecipients.AsNoTracking().Where(r => r.CampaignId == id);
        // Channel verdicts are the per-channel enum (pending/sent/failed/skipped), so the filter
        // follows — same columns the delivery board shows per channel, not the legacy push columns.
        query = outcome?.Trim().ToLowerInvariant() switch
        {
            "sent" => query.Where(r => r.PushStatus == ChannelOutcome.Sent || r.InAppStatus == ChannelOutcome.Sent || r.EmailStatus == ChannelOutcome.Sent || r.SmsStatus == ChannelOutcome.Sent || r.WhatsAppStatus == ChannelOutcome.Sent),
            "failed" => query.Where(r => r.PushStatus == ChannelOutcome.Failed || r.InAppStatus == ChannelOutcome.Failed || r.EmailStatus == ChannelOutcome.Failed || r.SmsStatus == ChannelOutcome.Failed || r.WhatsAppStatus == ChannelOutcome.Failed),
            "skipped" => query.Where(r => r.PushStatus == ChannelOutcome.Skipped || r.InAppStatus == ChannelOutcome.Skipped || r.EmailStatus == ChannelOutcome.Skipped || r.SmsStatus == ChannelOutcome.Skipped || r.WhatsAppStatus == ChannelOutcome.Skipped),
            "pending" => query.Where(r => !r.IsDone),
            "clicked" => query.Where(r => r.ClickedAtUtc != null),
            _ => query,
        };
        // The search is applied after the outcome filter and before counting, so the total
        // reflects both.
        query = SearchRecipients(query, page.Search);

        // The count is taken before Skip and Take, so it is the size of the whole filtered set and
        // not of the page.
        var total = await query.CountAsync(ct);
        // Ordering by Id keeps pages stable, so a row does not repeat or vanish between requests.
        var rows = await query.OrderBy(r => r.Id).Skip(page.Skip).Take(page.NormalizedSize)
            .Select(r => new CampaignRecipientRowDto(r.Id, r.Name, r.ToEmail, r.ToPhone, r.Language,
                r.PushStatus, r.InAppStatus, r.EmailStatus, r.SmsStatus, r.Detail, r.SentAtUtc, r.ClickedAtUtc, r.WhatsAppStatus))
            .ToListAsync(ct);
        // The page number and size are echoed in their normalized form, not as the caller sent
        // them.
        return new PagedResult<CampaignRecipientRowDto>(rows, total, page.NormalizedPage, page.NormalizedSize);
    }
}
