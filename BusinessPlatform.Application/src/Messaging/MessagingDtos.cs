namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Outreach (campaign) email backlog + recent failures surfaced on the platform Messaging tab.
/// </summary>
public sealed record OutreachQueueCounts(int Waiting, int FailedLastWeek);

/// <summary>
/// Everything waiting on the single Resend cron — surfaced on the platform Messaging tab next to
/// the platform's message counts (the send backlog belongs with how messages are delivered).
/// </summary>
public sealed record MessagingQueueDto(
    IReadOnlyList<DueReminderQueueRow> Reminders,
    IReadOnlyList<ShopCampaignQueueRow> ShopCampaigns,
    IReadOnlyList<PlatformCampaignQueueRow> PlatformCampaigns,
    OutreachQueueCounts Outreach);

/// <summary>Per-channel send counts (messages outbound successfully, then this month).</summary>
public sealed record MessageCountDto(int Today, int Month, int FailedMonth, int CreditsMonth = 0);

/// <summary>Transactional send counts for one template key this month (and failures of those).</summary>
public sealed record MessageKindCountDto(string Kind, int Month, int FailedMonth);

/// <summary>
/// Platform-wide send counts across every tenant + platform scope, by channel. Email splits three
/// ways: transactional (with a per-template <paramref name="TransactionalByKind"/> breakdown —
/// reminders, receipts, statements…), campaign/drip
/// (<paramref name="OutreachByTemplate"/>, the <c>outreach::&lt;campaign key&gt;</c> rows), and
/// <b>notification</b> (opted-out platform-promo emails — lawful for existing customers, but
/// surfaced apart so a broadcast dip shows). SMS counts the same way (<c>sms:</c> single sends and
/// <c>campaign::&lt;key&gt;</c> broadcasts) — WhatsApp-channel rows count with SMS.
/// </summary>
public sealed record MessagingStatsDto(
    MessageCountDto TransactionalEmail,
    MessageCountDto OutreachEmail,
    MessageCountDto NotificationEmail,
    MessageCountDto Sms,
    IReadOnlyList<MessageKindCountDto> TransactionalByKind,
    IReadOnlyList<MessageKindCountDto> OutreachByTemplate,
    MessageCountDto OutreachSms,
    MessageCountDto OutreachWhatsApp,
    /// <summary>
    /// Month SMS broken down by the key's segment before `::` — transactional
    /// (`sms:pos-receipt`, `sms:card-offer`, …) vs campaign (`campaign::sms-relaunch`, …). Rows with
    /// no resolvable template are excluded.
    /// </summary>
    IReadOnlyList<MessageKindCountDto> SmsBySource);
