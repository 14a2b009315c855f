using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>
/// One signed-in desktop install, row-per-device for the Tools → Desktop
/// screen. Tracks last-seen so auto-update status ("3 of 4 devices on 2.5.1")
/// and "last seen 3 days ago" diagnostics are honest.
/// Control-plane DB (explicit IgnoreQueryFilters), same
/// precedent as <see cref="UserPushSubscription"/> /
/// <see cref="UserExpoPushToken"/>: a device is a property of the <i>user</i>,
/// not of one business tenant, so the screen must be able to list it
/// regardless of which business is currently active.
/// </summary>
public class UserDesktopDevice : EntityBase
{
    /// <summary>
    /// Owner of the desktop install; read with tenant filters off, so it lists under any active
    /// business.
    /// </summary>
    public Guid AegisUserId { get; set; }
    /// <summary>
    /// Id the desktop install reports for itself; one row per install for each user.
    /// </summary>
    public string DeviceId { get; set; }
    /// <summary>
    /// Optional display name for the device.
    /// </summary>
    public string? Name { get; set; }
    /// <summary>
    /// The version the install last reported, counted for the update-status summary.
    /// </summary>
    public string? AppVersion { get; set; }
    /// <summary>
    /// When the install first signed in.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; }
    /// <summary>
    /// Drives the "last seen" diagnostics and the count of devices currently in use.
    /// </summary>
    public DateTimeOffset LastSeenAtUtc { get; set; }
}
