using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>
/// A marketing send to a SNAPSHOTTED segment (so list edits after scheduling
/// don't change who receives it). On approval it materialises
/// <see cref="CampaignRecipient"/> rows and SMS credits are reserved up-front;
/// a background worker then renders + sends each through the same pipeline I-3
/// uses for single sends, and finalises with billed/released counts.
/// </summary>
public class Campaign : TenantEntity
{
    /// <summary>
    /// Display name of the campaign.
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// Channel every recipient is sent on.
    /// </summary>
    public NotificationChannel Channel { get; set; }
    /// <summary>
    /// Template rendered for each recipient; optional.
    /// </summary>
    public Guid? TemplateId { get; set; }
    /// <summary>
    /// Moves from approval through sending to finalised.
    /// </summary>
    public CampaignStatus Status { get; set; }
    /// <summary>Null = send as soon as approved (next worker tick).</summary>
    public DateTimeOffset? ScheduledAtUtc { get; set; }
    /// <summary>Resolved party ids frozen at creation (JSON array) — the snapshot boundary.</summary>
    public string SegmentJson { get; set; }

    /// <summary>
    /// Filled in on approval from SegmentJson, not re-resolved from the live list.
    /// </summary>
    public ICollection<CampaignRecipient> Recipients { get; set; } = new List<CampaignRecipient>();
}
