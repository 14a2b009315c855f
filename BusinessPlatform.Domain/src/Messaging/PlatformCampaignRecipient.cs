using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Messaging;

/// <summary>
/// One resolved recipient of an <see cref="OutreachCampaign"/>'s broadcast. The
/// audience query (IPlatformAudienceResolver, next) materialises these rows
/// BEFORE any delivery happens — that's what lets the send step be failure-
/// isolated per recipient, both humanly-inspectable ("5,200 queued, 180
/// suppressed: blocked") and safely resumable if the API process restarts
/// mid-send.
/// <para>
/// <c>EntityBase</c>, NOT <c>TenantEntity</c> — same reasoning as
/// <c>PlatformScheduledTask</c>/<c>AnnouncementBroadcast</c>: campaigns are platform-
/// scoped, the worker crawls "all unfinished recipients across the platform"
/// deliberately outside per-tenant query filters, and tenant resolution isn't free.
/// </para>
/// </summary>
/// <remarks>
/// <para>
/// <b>Why the worker worries about <c>FilterJson</c>, not just <c>AudienceKind=Specific</c>:</b>
/// even "manually-picked" accounts (AudienceKind=Specific, or NewSignup/InactiveSince
/// tracked on UserId/LeadId links) get resolved into THIS table as real rows — there is
/// no "re-run the query at send time" path, the send loop only ever reads recipient rows.
/// </para>
/// <para>
/// <b>Recipient kind</b> (NOT BACKFILLED for pre-v2 rows):
/// SMS-specific opts (quiet hours/dnd/frequency-cap/marketing-consent/retry) are
/// keyed on account membership, not on KIND = marketing vs support — the
/// send-loop consumes only UserId/BusinessId/IsMarketing/ToPhone. BUT the send
/// loop picks Support-vs-Marketing PER CHANNEL instead:
/// the canary extraction made <see cref="OutreachCampaign.Category"/> a per-campaign
/// constant, so a DND'd SMS channel no longer restricted the email/push
/// delivery sitting on the SAME recipient row. Only the three displayed
/// channels (email/sms/whatsapp) read it; the hidden push-C2DM delivery
/// stays Marketing-only (flat category, not user-configurable). The channel
/// Statuses and DND live on the row, per the multi-INSERT rule — never a
/// second row per recipient, or the campaign performance grid undercounts.
/// </para>
/// <para>
/// New-signup + paid-upsell bonus SMS are NOT recipient rows — they're
/// <c>OutreachMessage</c> audit rows with no path to create recipients, so they
/// have no quiet-hours/dnd/frequency-cap from this entity in the first place;
/// see <c>MessageSendService</c>'s doc comment for how they bypass those on
/// purpose.
/// </para>
/// </remarks>
public class PlatformCampaignRecipient : EntityBase
{
    /// <summary>
    /// Parent campaign.
    /// </summary>
    public Guid CampaignId { get; set; }
    /// <summary>Idempotency key: <c>"c:{id}"</c> or <c>"b:{BusinessId}:{Year}:{Month}"</c> —
    /// re-running the resolver for the same campaign is a no-op (upsert-if-missing).</summary>
    public string RecipientKey { get; set; }
    /// <summary>Aegis user id — set for clientele audiences (the user's email/phone
    /// live on Aegis, copied here as ToEmail/ToPhone for fast worker reads).</summary>
    public Guid? UserId { get; set; }
    /// <summary>Sales-lead id — set for platform-lead audiences.</summary>
    public Guid? LeadId { get; set; }
    /// <summary>Snapshot of the recipient's name at resolve time (e.g. email greeting).</summary>
    public string Name { get; set; }
    /// <summary>
    /// Email copied at resolve time so the worker never reads the account to send.
    /// </summary>
    public string? ToEmail { get; set; }
    /// <summary>
    /// Phone copied at resolve time.
    /// </summary>
    public string? ToPhone { get; set; }
    /// <summary>The account's primary business tenant — only needed for the per-tenant
    /// monthly-bill bonus SMS (IPlatformMessagingSettings.PerBusinessBonusFlag); null for
    /// users with no business tenant (e.g. a broadcast-only Aegis member).</summary>
    public Guid? BusinessId { get; set; }
    /// <summary>Snapshot at resolve time — drives DND-style suppression (email has its own
    /// return-path unsubscribe path, SmsSuppressions has the SMS one).</summary>
    public bool IsMarketing { get; set; }
    /// <summary>"Pending" exists on the underlying enum (StorefrontDelivery) but the
    /// worker always writes Delivered/Failed/.../Suppressed — never a half-done state
    /// per channel. The resolver still creates the recipient row BEFORE any of this
    /// runs (resolve-dedupe-requeue, 2.5.17) — a re-run of the worker won't double-send.</summary>
    public ChannelOutcome PushStatus { get; set; }
    /// <summary>
    /// Each channel keeps its own outcome on this one row; never add a second row per recipient, or
    /// the performance grid will undercount.
    /// </summary>
    public ChannelOutcome InAppStatus { get; set; }
    /// <summary>
    /// Email outcome.
    /// </summary>
    public ChannelOutcome EmailStatus { get; set; }
    /// <summary>
    /// SMS outcome.
    /// </summary>
    public ChannelOutcome SmsStatus { get; set; }
    /// <summary>
    /// WhatsApp outcome.
    /// </summary>
    public ChannelOutcome WhatsAppStatus { get; set; }
    /// <summary>Why a channel was skipped/suppressed/failed — surfaced in the
    /// per-account drill-in ("3 skipped: Quiet Hours — retry 09 May").</summary>
    public string? Detail { get; set; }
    /// <summary>
    /// How many delivery passes have been made on this row.
    /// </summary>
    public int Attempts { get; set; }
    /// <summary>
    /// The row is not retried before this time, for example after a quiet-hours skip.
    /// </summary>
    public DateTimeOffset? NextAttemptAtUtc { get; set; }
    /// <summary>The send loop's worker-claim lease (2.8.2.65): stamped when a
    /// batch is claimed, cleared on commit. A claimed-but-unfinished row whose
    /// lease expires is requeued by the worker (`RecipientClaimTtl`) — closes the
    /// "10k AllView target pushes only 150 rows before shutdown" gap.
    /// Earlier inserts deliberately did NOT backfill — re-running the worker
    /// against a row it already fully processed would re-send, which is the
    /// worse failure mode.</summary>
    public DateTimeOffset? ClaimedAtUtc { get; set; }
    /// <summary>Set the moment every attempted channel has a real outcome (or is
    /// terminally Skipped) — once true the worker never re-picks the row.</summary>
    public bool IsDone { get; set; }
    /// <summary>Stamped when the first real delivery event (Sent/Delivered) lands for
    /// this recipient — what the admin launch-funnel CTR denominator counts:
    /// CTR = ClickedAt / SentAtOrDelivered across the campaign.</summary>
    public DateTimeOffset? SentAtUtc { get; set; }
    /// <summary>Stamped on the first click — the funnel numerator.</summary>
    public DateTimeOffset? ClickedAtUtc { get; set; }
    /// <summary>Per-recipient language for the message's built-in fallback (when no
    /// translated bundle exists) — frozen at resolve time so a mid-send edit can't
    /// switch languages between channels.</summary>
    public string Language { get; set; } = "bn";
    /// <summary>Serialized <c>IReadOnlyDictionary&lt;string, string&gt;</c> snapshot of the
    /// type-appropriate message vars (e.g. <c>{"days":"12","limit":"3"}</c>) — frozen at
    /// resolve time so a mid-campaign variable tweak can't change some channels' wording.</summary>
    public string VarsJson { get; set; } = "{}";
}
