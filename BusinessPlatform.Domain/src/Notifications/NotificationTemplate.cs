using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>
/// A reusable message body with {placeholders} (e.g. {partyName}, {total}) that the
/// send pipeline substitutes per recipient.
/// </summary>
public class NotificationTemplate : TenantSoftDeleteEntity
{
    /// <summary>
    /// Name shown in the template picker.
    /// </summary>
    public string Name { get; set; }
    /// <summary>
    /// Channel the template is written for; Subject only matters for email.
    /// </summary>
    public NotificationChannel Channel { get; set; }
    /// <summary>
    /// The kind of message this template is meant for.
    /// </summary>
    public NotificationKind Kind { get; set; }
    /// <summary>Email subject (ignored for SMS/WhatsApp).</summary>
    public string? Subject { get; set; }
    /// <summary>
    /// Body with {placeholders} that are filled in for each recipient.
    /// </summary>
    public string Body { get; set; }
    /// <summary>
    /// Defaults to true; set it false to withdraw a template while keeping its row.
    /// </summary>
    public bool IsActive { get; set; } = true;
}
