using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>
/// One browser Web Push subscription, recorded SERVER-SIDE so a push can land
/// while the user's tab is closed — the whole point of the "why not in-app"
/// call. Unlike every other platform notification table, this lives in the
/// control-plane DB (via <see cref="EntityBase"/> + explicit <c>IgnoreQueryFilters</c>):
/// a subscription is a property of the <i>person's browser</i>, not of one
/// business, and a buyer typically fans out across several tenants.
/// </summary>
public class UserPushSubscription : EntityBase
{
    /// <summary>
    /// Owner of this browser subscription; rows are found by user, not by tenant.
    /// </summary>
    public Guid AegisUserId { get; set; }
    /// <summary>Push-service URL, e.g. https://fcm.googleapis.com/fcm/send/…
    /// One record drives FCM (Android), Mozilla autopush (Firefox) and
    /// Apple's web-push endpoint (iOS 16.4+ home-screen installs) alike.</summary>
    public string Endpoint { get; set; }
    /// <summary>
    /// The browser's public key from the Web Push subscription, needed to encrypt each payload sent
    /// to Endpoint.
    /// </summary>
    public string P256dh { get; set; }
    /// <summary>
    /// The auth secret from the subscription, used together with P256dh when encrypting a push.
    /// </summary>
    public string Auth { get; set; }
    /// <summary>Which browser registered this — shown in the bell popover's
    /// "On this device" rows so the user knows what they're turning on.</summary>
    public string? UserAgent { get; set; }
    /// <summary>
    /// When this browser first subscribed.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; }
    /// <summary>
    /// Refreshed when the browser shows up again, so the device list can show recent activity.
    /// </summary>
    public DateTimeOffset LastSeenAtUtc { get; set; }
    /// <summary>Consecutive push-service failures (404/expired endpoint…).
    /// Past a threshold the row is dropped so the device list self-heals and
    /// the send fan-out doesn't retry a dead endpoint forever.</summary>
    public int FailCount { get; set; }
}
