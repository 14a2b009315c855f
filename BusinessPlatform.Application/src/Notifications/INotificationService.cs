using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Notifications;

/// <summary>Neighbourly SMS messaging — manual sends, the in-app/offline-handoff sender, templates with
/// <c>{name}</c>-style tokens, the per-party message history and the send log. The automated reminder engine
/// ships separately; for now any transport that isn't an in-app notification still records an
/// offline WhatsApp/SMS handoff (WhatsApp-first policy).</summary>
public interface INotificationService
{
    // ── templates ──────────────────────────────────────────────────────────────

    Task<IReadOnlyList<TemplateDto>> ListTemplatesAsync(CancellationToken ct);
    /// <summary>
    /// Returns a Result rather than throwing, so a rejected template comes back as an error value.
    /// </summary>
    Task<Result<TemplateDto>> CreateTemplateAsync(UpsertTemplate input, CancellationToken ct);
    /// <summary>
    /// Edits a template in place. The due-reminder engine finds the seeded reminder templates by
    /// name, so renaming one can stop that lookup from finding it.
    /// </summary>
    Task<Result<TemplateDto>> UpdateTemplateAsync(Guid id, UpsertTemplate input, CancellationToken ct);

    /// <summary>Idempotently seed the five reminder templates the due-reminder engine looks up by
    /// <see cref="BusinessPlatform.Domain.Notifications.ReminderTemplates"/> name — first server run / site-switch flip.
    /// Never duplicates or overwrites a template that already exists.</summary>
    Task<Result<int>> SeedDefaultTemplatesAsync(CancellationToken ct);

    // ── sending + log ──────────────────────────────────────────────────────────

    Task<Result<NotificationLogDto>> SendAsync(SendNotification input, CancellationToken ct);

    /// <summary>The combined per-party conversation timeline: every send logged for that party (the manual <c>EmailParty</c> rows
    /// and any bulk/campaign fan-out alike), newest first, plus the running cash-delta balance for each message.</summary>
    Task<Result<PagedResult<PartyMessageDto>>> PartyMessagesAsync(Guid partyId, PageRequest page, CancellationToken ct);

    /// <summary>Record a body for a party that WhatsApp or SMS will carry. The platform composes
    /// <c>https://wa.me/&lt;phone&gt;?text=&lt;body&gt;</c> from the body and opens the viewer-local app,
    /// then logs the handoff as <see cref="NotificationKind.Manual"/>.</summary>
    Task<Result<NotificationLogDto>> RecordHandoffAsync(Guid partyId, RecordHandoff input, CancellationToken ct);

    /// <summary>Email a party by picking a template (or typing raw subject + body): the bodies' placeholders resolve from the
    /// party's own record (<c>PlaceholderTokens.ForParty</c>; unknown names are left visible), then the mail goes over the
    /// configured SMTP transport and is logged regardless of whether delivery succeeded — a failed send is logged
    /// <see cref="NotificationStatus.Failed"/> as a durable nudge rather than a thrown error. Module 9.3 (often templates) +
    /// two prerequisites beyond 9.3's own scope: SMTP delivery and the <c>{balance}</c>/<c>{business}</c> tokens.</summary>
    Task<Result<NotificationLogDto>> EmailPartyAsync(Guid partyId, EmailParty input, CancellationToken ct);

    /// <summary>Send the same (manual) template to each of the given parties StatusOfService over the batch
    /// transport (per-recipient failures are counted, never thrown).</summary>
    Task<Result<BulkSendResult>> SendBulkAsync(NotificationChannel channel, Guid templateId,
        IReadOnlyList<Guid> partyIds, Guid? campaignId, CancellationToken ct);

    /// <summary>Send <i>ad-hoc</i> text (no template, no log template) to each of the given parties over the batch transport —
    /// the SMS composer. Every recipient's kind derives from <paramref name="body"/> (a
    /// reminder prefix wins, else manual); <paramref name="extraTokens"/> fill any <c>{token}</c> the body still has after the
    /// built-in per-party resolution; and the whole batch shares ONE campaign row. Failures are counted, never thrown.</summary>
    Task<Result<BulkSendResult>> SendBulkBodyAsync(NotificationChannel channel, NotificationKind kind, string body,
        IReadOnlyList<Guid> partyIds, IReadOnlyDictionary<string, string>? extraTokens, CancellationToken ct);

    /// <summary>The send log, newest first.</summary>
    Task<PagedResult<NotificationLogDto>> ListLogsAsync(PageRequest page, CancellationToken ct);

    /// <summary>The communications-centre strip's numbers (today, this ISO week, the past 30 days): messages sent, those that failed
    /// and the unique order/challan-print #QRs <i>opened</i> — the bundled QR is <i>printed</i>, so a scan is evidence somebody took
    /// the notice. Sales only: a deferred payment is the only thing you're waiting on, so purchases stay on their own page.</summary>
    Task<NotificationLogSummaryDto> LogSummaryAsync(CancellationToken ct);
}
