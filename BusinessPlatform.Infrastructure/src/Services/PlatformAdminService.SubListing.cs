/*
 * Validates an admin announcement, resolves its recipients from active business memberships, and
 * stores one broadcast record plus one in-app notification per distinct business and user pair.
 * All validation and the empty-recipient check happen before anything is written. The push message
 * is sent only after the database save completes. The result returns the number of distinct users
 * and the number of notification rows.
 */
#nullable disable

using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformAdminService
{
    // ---- help: manually add free months to a running subscription ------------------

    // ---- broadcast in-app notifications ---------------------------------------------

    public async Task<Result<AnnouncementResult>> BroadcastAsync(
        SendAnnouncement input, Guid? targetUserId, Guid sentByUserId, CancellationToken ct)
    {
        // Title and body are trimmed before the checks, so whitespace-only input fails and the
        // length limits apply to the trimmed text.
        var title = input.Title?.Trim();
        var body = input.Body?.Trim();
        if (string.IsNullOrWhiteSpace(title)) return Error.Validation("A title is required.");
        if (string.IsNullOrWhiteSpace(body)) return Error.Validation("A message is required.");
        if (title.Length > 256) return Error.Validation("Title is too long (max 256 characters).");
        if (body.Length > 1024) return Error.Validation("Message is too long (max 1024 characters).");

        var link = string.IsNullOrWhiteSpace(input.LinkUrl) ? null : input.LinkUrl.Trim();
        // A link must start with one slash; a value starting with "//" is refused, so only in-app
        // paths are stored.
        if (link is not null && (!link.StartsWith('/') || link.StartsWith("//", StringComparison.Ordinal)))
            return Error.Validation("Link must be a relative in-app path (e.g. /billing).");

        // Audience is trimmed and lowercased, so " Owners " is accepted as "owners".
        var audience = input.Audience?.Trim().ToLowerInvariant();
        if (audience is not ("all" or "owners" or "user"))
            return Error.Validation("Audience must be 'all', 'owners' or 'user'.");

        if (audience == "user" && targetUserId is null)
            return Error.Validation("No user was found for that email.");

        // Every active membership is a potential recipient. Targets are collapsed to
        // distinct (business, user) pairs so a duplicated membership row doesn't
        // produce two copies of the same notification.
        var members = _db.BusinessMembers.AsNoTracking().IgnoreQueryFilters()
            .Where(m => m.IsActive);
        if (audience == "owners") members = members.Where(m => m.Role == BusinessRole.Owner);
        // For "user", every active membership of that user is kept, so someone in two businesses
        // gets two notification rows.
        if (audience == "user") members = members.Where(m => m.AegisUserId == targetUserId);

        var targets = await members
            .Select(m => new { m.BusinessId, m.AegisUserId })
            .Distinct()
            .ToListAsync(ct);

        // Returning here means no broadcast row is saved when nobody matches.
        if (targets.Count == 0) return Error.Validation("No matching recipients were found.");

        var now = DateTimeOffset.UtcNow;
        var broadcast = new AnnouncementBroadcast
        {
            Title = title,
            Body = body,
            LinkUrl = link,
            Audience = audience!,
            SentByUserId = sentByUserId,
            SentAtUtc = now,
            RecipientCount = targets.Count,
        };
        _db.AnnouncementBroadcasts.Add(broadcast);

        // DedupeKey joins the broadcast id, business id and user id, making each row's key
        // specific to its recipient pair.
        _db.UserNotifications.AddRange(targets.Select(t => new UserNotification
        {
            BusinessId = t.BusinessId,
            AegisUserId = t.AegisUserId,
            Title = title,
            Body = body,
            LinkUrl = link,
            Type = UserNoticeType.Announcement,
            DedupeKey = $"announcement-{broadcast.Id:N}:{t.BusinessId:N}:{t.AegisUserId:N}",
            CreatedAtUtc = now,
        }));
        // A single save writes the broadcast and all its notifications before any push is
        // attempted.
        await _db.SaveChangesAsync(ct);

        // Native push is additive: the in-app rows above are the record, the notification
        // centre and unread count.
        var recipients = targets.Select(t => t.AegisUserId).Distinct().ToList();
        // Without a link, the push opens "/notifications"; its tag is built from the broadcast id.
        await _push.SendToUsersAsync(recipients,
            new PushMessage(title, body, link ?? "/notifications", $"announcement-{broadcast.Id:N}"), ct);

        // A user active in two businesses counts once in the first value and twice in the second,
        // e.g. (1, 2).
        return Result.Success(new AnnouncementResult(recipients.Count, targets.Count));
    }
}
