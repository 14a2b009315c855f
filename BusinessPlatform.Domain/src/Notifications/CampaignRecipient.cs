using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>One snapshotted recipient of a <see cref="Campaign"/>; outcome filled by the worker.</summary>
public class CampaignRecipient : TenantEntity
{
    /// <summary>
    /// Parent campaign.
    /// </summary>
    public Guid CampaignId { get; set; }
    /// <summary>
    /// Navigation property; marked non-null for the compiler and loaded by EF.
    /// </summary>
    public Campaign Campaign { get; set; } = null!;
    /// <summary>
    /// The party frozen into the campaign's segment.
    /// </summary>
    public Guid PartyId { get; set; }
    /// <summary>
    /// The log row written when this recipient was sent to.
    /// </summary>
    public Guid? NotificationLogId { get; set; }
    /// <summary>
    /// Outcome for this recipient, set by the worker.
    /// </summary>
    public NotificationStatus Status { get; set; }
}
