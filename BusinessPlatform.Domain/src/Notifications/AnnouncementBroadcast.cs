using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>
/// One platform-admin announcement. Stored in the control-plane
/// database — no tenant global query filter — matching
/// <see cref="BusinessPlatform.Domain.Admin.PlatformScheduledTask"/>, because the
/// broadcast is created from <c>/admin/*</c> with no tenant context and fans out
/// across tenants (recipients are selected from the whole Aegis directory).
/// </summary>
public class AnnouncementBroadcast : EntityBase
{
    /// <summary>The single title/body delivered to every recipient — a platform
    /// announcement is one message, not a per-recipient personalised one, so these
    /// live here once rather than being copied onto every <see cref="UserNotification"/>.</summary>
    public string Title { get; set; }
    /// <summary>
    /// Stored once on the broadcast and not copied onto each UserNotification.
    /// </summary>
    public string Body { get; set; }
    /// <summary>Optional destination for the copies' "open" action.</summary>
    public string? LinkUrl { get; set; }
    /// <summary>The audience filter chosen in the composer, as JSON for display /
    /// diagnostics only — the recipient set was already resolved into copy rows.</summary>
    public string Audience { get; set; }
    /// <summary>
    /// The admin who sent the broadcast.
    /// </summary>
    public Guid SentByUserId { get; set; }
    /// <summary>
    /// Send time, which orders the sender's history list.
    /// </summary>
    public DateTimeOffset SentAtUtc { get; set; }
    /// <summary>Denormalised count of copies actually delivered, so the sender's
    /// history list needn't group the copies to show "X users".</summary>
    public int RecipientCount { get; set; }
}
