using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>
/// One native-device push token (Expo token → FCM v1 on our own server key).
/// Server-side for the same reason as <see cref="UserPushSubscription"/>: a push
/// must land with the app backgrounded or closed. Control-plane scope (explicit
/// <c>IgnoreQueryFilters</c>) because a person owns tokens across every tenant.
/// </summary>
public class UserExpoPushToken : EntityBase
{
    /// <summary>
    /// Owner of the token across every tenant the user belongs to.
    /// </summary>
    public Guid AegisUserId { get; set; }
    /// <summary>Expo push token — <c>ExponentPushToken[...]</c> (or the raw
    /// <c>ExpoPushToken[...]</c> legacy form). Stored even when the build has no
    /// Firebase server key yet, so turning push on later doesn't need re-login.</summary>
    public string Token { get; set; }
    /// <summary>
    /// Optional label for the device, shown in device lists.
    /// </summary>
    public string? DeviceName { get; set; }
    /// <summary>
    /// When the token was first stored.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; }
    /// <summary>
    /// Last time the app reported this token.
    /// </summary>
    public DateTimeOffset LastSeenAtUtc { get; set; }
    /// <summary>Consecutive delivery failures for this token. Expo's already removed it →
    /// drop after a threshold (the same self-healing loop as web-push's <c>FailCount</c>).</summary>
    public int FailCount { get; set; }
}
