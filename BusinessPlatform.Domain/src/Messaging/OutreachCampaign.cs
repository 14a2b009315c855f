using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Messaging;

/// <summary>
/// Platform-admin broadcast campaign: one row per broadcast, fanned
/// out into one <see cref="PlatformCampaignRecipient"/> per matched account.
/// <para>
/// <c>AuditableEntity</c>, NOT <c>TenantEntity</c> — same reasoning as
/// <c>AnnouncementBroadcast</c>: a campaign is created from <c>/admin/growth/*</c>
/// with no single tenant context and targets the whole Aegis directory across
/// every business tenant.
/// </para>
/// <para>
/// Literal per-channel delivery state lives on each recipient row
/// (<see cref="PlatformCampaignRecipient"/>) — the campaign-level status is a
/// coarse overall state for the performance grid.
/// </para>
/// </summary>
public class OutreachCampaign : AuditableEntity
{
    /// <summary>
    /// Admin-facing name of the broadcast.
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// The channels the admin asked for; what actually shipped is recorded per recipient.
    /// </summary>
    public CampaignChannels Channels { get; set; }
    /// <summary>SMS-only broadcasts only: email + push are tried for accounts
    /// whose phone is missing or doesn't survive <c>PhoneNumber.Normalize</c>.</summary>
    public bool Fallback { get; set; }
    /// <summary>"custom" or a whitelisted OutreachTemplateCatalog key.</summary>
    public string TemplateKey { get; set; }
    /// <summary>
    /// Coarse overall state shown in the performance grid.
    /// </summary>
    public PlatformCampaignStatus Status { get; set; }
    /// <summary>
    /// Earliest time the worker may start the send.
    /// </summary>
    public DateTimeOffset ScheduledAtUtc { get; set; }
    /// <summary>
    /// Set when sending begins.
    /// </summary>
    public DateTimeOffset? StartedAtUtc { get; set; }
    /// <summary>
    /// Set once every recipient has finished.
    /// </summary>
    public DateTimeOffset? CompletedAtUtc { get; set; }
    /// <summary>Per-recipient delivery category: marketing (default) or support
    /// (an urgent SaaS notice — bypasses quiet hours on this platform only).</summary>
    public string Category { get; set; } = "marketing";
    /// <summary>Audience kind — see IPlatformAudienceResolver; drives how
    /// FilterJson is interpreted.</summary>
    public string AudienceKind { get; set; } = "accounts";
    /// <summary>PlatformAudienceFilter JSON (segment ids, source, block list, …).</summary>
    public string FilterJson { get; set; } = "{}";
    /// <summary>
    /// Lets this campaign send during quiet hours.
    /// </summary>
    public bool OverrideQuietHours { get; set; }
    /// <summary>
    /// Lets this campaign go past the per-user frequency cap.
    /// </summary>
    public bool IgnoreFrequencyCap { get; set; }
    /// <summary>Bilingual custom title/body — used when TemplateKey = "custom".
    /// The custom-message renderer uses these instead of the catalog lookup.</summary>
    public string TitleBn { get; set; } = "";
    /// <summary>
    /// English title for custom messages; the Bn/En pairs are read only when TemplateKey is
    /// "custom".
    /// </summary>
    public string TitleEn { get; set; } = "";
    /// <summary>
    /// Bangla body for custom messages.
    /// </summary>
    public string BodyBn { get; set; } = "";
    /// <summary>
    /// English body for custom messages.
    /// </summary>
    public string BodyEn { get; set; } = "";
    /// <summary>In-app path the message opens.</summary>
    public string LinkPath { get; set; } = "/dashboard";
    /// <summary>Frozen on Resolved — displayed in the performance table header
    /// before anyone opens the per-account drill-in (audience size ≠ delivered
    /// rows once drop/fail has run).</summary>
    public int RecipientCount { get; set; }
    /// <summary>Client idempotency token — retry/double-click must not
    /// double-resolve a recipient batch. 0-guid in DTO = server generates.</summary>
    public Guid ClientRequestId { get; set; }
    /// <summary>
    /// Failure text for the campaign as a whole; per-recipient reasons are kept in each recipient's
    /// Detail.
    /// </summary>
    public string? Error { get; set; }
}
