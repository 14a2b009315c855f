using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Notifications;

// Application-layer shapes for the Communications module. Pure records — no
// framework types, so they're usable from any host without dragging EF or
// ASP.NET into the service layer.

// Handoff of a rendered notification to its channel: the channel to route on,
// the body, and an optional attachment name.
public sealed record RecordHandoff(
    NotificationChannel Channel,
    string Body,
    string? AttachmentName);

// One party's resolved e-mail dispatch details, with an optional inline
// attachment.
public sealed record EmailParty(
    string ToAddress,
    string Subject,
    string Body,
    string? AttachmentName,
    byte[]? Attachment)
{
    // 4 MB cap on the inline attachment.
    public const int MaxAttachmentBytes = 4 * 1024 * 1024;
}

// Outcome of a bulk send: the per-outcome counts, the log id created for each
// party, the parties that failed and the first error seen.
public sealed record BulkSendResult(
    int Sent,
    int Failed,
    int Skipped,
    int CreditsCharged,
    IReadOnlyDictionary<Guid, Guid> LogIdByPartyId,
    IReadOnlyCollection<Guid> FailedPartyIds,
    string? FirstError = null);

// Comms-log footer status counts. Total counts every row; SentCount counts
// only the rows that were sent.
public sealed record NotificationLogSummaryDto(int Total, int SentCount);

/// <summary>
/// Request to create a messaging campaign for one template on one channel. AudienceKind and
/// ScheduledAtUtc default to null when omitted, so a caller can leave out either one. The record
/// applies no meaning to those nulls itself; whatever handles the request decides what an absent
/// audience kind or schedule time means.
/// </summary>
public sealed record CreateCampaign(
    string Name,
    NotificationChannel Channel,
    Guid TemplateId,
    PartyKind? AudienceKind = null,
    DateTimeOffset? ScheduledAtUtc = null);
