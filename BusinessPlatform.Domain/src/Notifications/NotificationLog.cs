using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>
/// One row per send attempt (single or per-recipient of a campaign). Holds the
/// rendered content snapshot and the per-message credits debited, so campaign
/// delivery reports and SMS spend are auditable. Status is updated by the provider
/// callback (queued → sent → delivered/failed).
/// </summary>
public class NotificationLog : TenantEntity
{
    /// <summary>
    /// Channel the message went out on.
    /// </summary>
    public NotificationChannel Channel { get; set; }
    /// <summary>
    /// Kind of message sent.
    /// </summary>
    public NotificationKind Kind { get; set; }

    /// <summary>
    /// Recipient links; any of these can be null depending on who the message was sent to.
    /// </summary>
    public Guid? PartyId { get; set; }
    /// <summary>
    /// Set when the recipient is an employee, not a party.
    /// </summary>
    public Guid? EmployeeId { get; set; }
    /// <summary>
    /// Template the body was rendered from, when there was one.
    /// </summary>
    public Guid? TemplateId { get; set; }
    /// <summary>
    /// Set on per-recipient rows of a campaign, so delivery reports can group them.
    /// </summary>
    public Guid? CampaignId { get; set; }

    /// <summary>Rendered phone or email recipient.</summary>
    public string ToAddress { get; set; }
    /// <summary>
    /// Email subject; null for SMS.
    /// </summary>
    public string? Subject { get; set; }
    /// <summary>Rendered message body.</summary>
    public string Body { get; set; }
    /// <summary>SMS segments actually debited (0 for email).</summary>
    public int Credits { get; set; }

    /// <summary>
    /// Moves queued, then sent, then delivered or failed as provider callbacks arrive.
    /// </summary>
    public NotificationStatus Status { get; set; }
    /// <summary>
    /// Provider's message id, the key for matching its delivery callbacks to this row.
    /// </summary>
    public string? ProviderMessageId { get; set; }
    /// <summary>
    /// Failure text from the provider or the pipeline.
    /// </summary>
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// When the provider accepted the message.
    /// </summary>
    public DateTimeOffset? SentAtUtc { get; set; }
    /// <summary>
    /// When delivery was confirmed; stays null until a delivered callback arrives.
    /// </summary>
    public DateTimeOffset? DeliveredAtUtc { get; set; }

    /// <summary>Original attachment filename (email only) — so the Tools → Email
    /// log can show what actually went out, not just the file type.</summary>
    public string? AttachmentName { get; set; }
}
