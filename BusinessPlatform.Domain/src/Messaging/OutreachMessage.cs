using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Messaging;

/// <summary>
/// One queued admin communication, mirrored OUTSIDE the event so it can be
/// audited, retried, and explained per-recipient ("8,421 of 17,406 sent, 83%
/// delivered to BD providers"). The same shape the deferred campaign modules
/// reuse — they only add a sender count and a richer batch around it.
///
/// <para><b>Control plane, not tenant data.</b> Keyed by any account, not a
/// booking tenant, and read with all global query filters off: an operational
/// mail outbox has to be reconcilable across every account at once. This is
/// the reason it does NOT derive from TenantEntity.</para>
///
/// The five message types deliberately send EVERY builder the same variables.
/// Not every message shows every value: a retry tells the recipient their area
/// is still the same expensive postcode, and the streak message does not show
/// the ratio at all because a non-firing badge takes it to "0 of 30 days" — a
/// grim way to say "keep going". Sharing the context keeps the builders to one
/// signature, which is what makes each of them a pure, testable function — and
/// the save-plan builder varies its category by stage, which only works because
/// they all agree on the variables they take.
/// </summary>
public class OutreachMessage : AuditableEntity
{
    /// <summary>Null for an individually-queued message.</summary>
    public Guid? BatchId { get; set; }

    /// <summary>The Aegis account being mailed, or <see cref="Guid.Empty"/> for a
    /// lead. Exactly one of a user or a lead is the recipient.</summary>
    public Guid RecipientUserId { get; set; }

    /// <summary>
    /// Address snapshot at queue time; leads have no email, so they can only be pushed.
    /// </summary>
    public string ToEmail { get; set; }

    /// <summary>Snapshot at queue time, so a batch keeps working even if the
    /// account is renamed or deleted while it waits.</summary>
    public string ToName { get; set; }

    /// <summary>Push (default) or Email.</summary>
    public OutreachChannel Channel { get; set; }

    // ── Platform leads only ──────────────────────────────────────────────────
    /// <summary>The locally-stored phone, if the lead has one. Leads store NO
    /// email and no MSISDN, so they can only be PUSHED — the selection
    /// endpoint reports how many were excluded for that reason. Email a lead
    /// later becomes possible if a lead record ever starts capturing an email.</summary>
    public string? ToPhone { get; set; }

    /// <summary>Null for a platform lead, which is not a booking customer.</summary>
    public Guid? BusinessId { get; set; }
    /// <summary>The account's primary business — feeds the {business} variable.
    /// Empty for an account that hasn't named one yet.</summary>
    public string BusinessName { get; set; }

    /// <summary>Which builder wrote this. A string rather than the enum so a
    /// template added later doesn't need a migration to be representable.</summary>
    public string TemplateKey { get; set; }

    /// <summary>The snapshot label ("waiting 21 days") shown in the composer.
    /// Display only — the audience is resolved server-side from FilterJson,
    /// never from this string. Null for a message sent to one account.</summary>
    public string? Segment { get; set; }

    /// <summary>The rendered, tone-checked subject (empty for Push, truncated to
    /// <see cref="BusinessPlatform.Domain.Enums.OutreachTone.LimitSubject"/>). Stored
    /// rendered rather than regenerated at send time — a time-phrase ("over 5 days")
    /// must not drift between the preview the admin signed off and the mail that
    /// lands, especially over a batch that takes minutes to move through.</summary>
    public string Subject { get; set; }

    /// <summary>The rendered, tone-checked body — truncated to
    /// <see cref="BusinessPlatform.Domain.Enums.OutreachTone.LimitBody"/> — so the
    /// preview the admin sees in the queue is byte-for-byte what was sent. That is
    /// a compliance property, not a nicety: a platform grading badge is marketing,
    /// and what the admin audits must equal what went out. Null when no message was written.</summary>
    public string? Note { get; set; }

    /// <summary>
    /// Rows are claimed only while Queued and NextAttemptAtUtc has passed.
    /// </summary>
    public OutreachStatus Status { get; set; }

    /// <summary>Send attempts made so far. A late retry is SKIPPED once a rank
    /// has moved past the proof point, so this climbs to a handful and stops —
    /// it never loops, and it is what the "N failed" counter reports.</summary>
    public int Attempts { get; set; }

    /// <summary>UTC time after which a QUEUED row may be (re)claimed. Raised
    /// before the loyalty gate so a withheld row waits days instead of being
    /// re-evaluated on every five-minute tick.</summary>
    public DateTimeOffset? NextAttemptAtUtc { get; set; }

    /// <summary>When the mail was accepted by Brevo.</summary>
    public DateTimeOffset? SentAtUtc { get; set; }
    /// <summary>
    /// Last failure text, which feeds the failed counter.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>The admin who queued it, for the audit line. A user id rather
    /// than a tenant membership: this is a control-plane identity.</summary>
    public Guid SentByUserId { get; set; }

    /// <summary>"bn" or "en". Resolved at queue time — the AccountLanguageResolver
    /// chain (stored override → user profile), never a guess from a prefix.</summary>
    public string Language { get; set; } = "bn";
}
