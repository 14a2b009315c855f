using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>
/// One notification in a single user's in-app feed (the web-push replacement).
/// <para>
/// Scope is the <i>Aegis user</i> — not the tenant — so a user who owns several
/// businesses gets ONE feed (and one badge) instead of a feed per business
/// tenant. Every "own rows" query filters by <see cref="AegisUserId"/>.
/// </para>
/// </summary>
public class UserNotification : TenantEntity
{
    /// <summary>
    /// The user who owns this feed row; every query for a user's own rows filters on this, not on
    /// the tenant.
    /// </summary>
    public Guid AegisUserId { get; set; }
    /// <summary>
    /// Which kind of notice this is.
    /// </summary>
    public UserNoticeType Type { get; set; }
    /// <summary>
    /// Headline shown in the feed.
    /// </summary>
    public string Title { get; set; }
    /// <summary>
    /// Text under the title.
    /// </summary>
    public string Body { get; set; }
    /// <summary>Deep link target; null for notices that don't navigate.</summary>
    public string? LinkUrl { get; set; }
    /// <summary>
    /// Null means unread; the badge count is the user's rows where this is still null.
    /// </summary>
    public DateTimeOffset? ReadAtUtc { get; set; }
    /// <summary>Per-user idempotency key (e.g. "booking:12:assigned"). A unique
    /// (AegisUserId, DedupeKey) index with <c>InsertIgnore</c> makes the emit
    /// path race-safe and exactly-once per qualifying event.</summary>
    public string? DedupeKey { get; set; }
    /// <summary>Set on announcement copies only — groups the users who received
    /// the same broadcast and powers "your last announcement reached N".</summary>
    public Guid? BroadcastId { get; set; }
}
