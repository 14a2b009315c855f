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

    public async Task<Result<bool>> AddFreeMonthsAsync(Guid ownerUserId, int months, CancellationToken ct)
    {
        var sub = await _db.Subscriptions.FirstOrDefaultAsync(s => s.OwnerUserId == ownerUserId, ct);
        if (sub is null) return Error.NotFound("No subscription found for this account.");

        var now = DateTimeOffset.UtcNow;
        // The period must still be running. An end equal to now already counts as expired, as does
        // a missing end or a non-active status.
        if (sub.Status != SubscriptionStatus.Active || sub.CurrentPeriodEndUtc is not { } end || end <= now)
            return Error.Conflict("Free months can only be added to a running paid period.", null);

        // Only pending payments that carry applied credit block the extension. A pending payment
        // with zero credit does not.
        var hasPendingPayment = await _db.SubscriptionPayments.AnyAsync(p =>
            p.SubscriptionId == sub.Id && p.Status == PaymentStatus.Pending && p.CreditApplied > 0, ct);
        if (hasPendingPayment)
            return Error.Conflict(
                "This account has a plan change waiting for verification. Decide that payment first.", null);

        // Capture the pre-update totals, apply the extension to the loaded entity, then write
        // it back in ONE statement guarded by those totals (and the period we just read), so a
        // concurrent change makes the update match no row instead of being overwritten.
        var bonusBefore = sub.PeriodBonusMonths;
        var mrrBefore = sub.MrrAmount;
        // Extend changes only the in-memory entity. Nothing is saved until the guarded update
        // copies its three fields.
        Extend(sub, months);

        // The filter repeats the period end and the totals read above. If another writer moved any
        // of them, zero rows match and the conflict below is returned instead of overwriting that
        // change.
        var updated = await _db.Subscriptions
            .Where(s => s.Id == sub.Id
                        && s.CurrentPeriodEndUtc == end
                        && s.PeriodBonusMonths == bonusBefore
                        && s.MrrAmount == mrrBefore)
            .ExecuteUpdateAsync(u => u
                .SetProperty(s => s.PeriodBonusMonths, sub.PeriodBonusMonths)
                .SetProperty(s => s.CurrentPeriodEndUtc, sub.CurrentPeriodEndUtc)
                .SetProperty(s => s.NextChargeAmount, sub.NextChargeAmount),
                ct);
        if (updated == 0)
            return Error.Conflict("This subscription just changed. Reload and try again.", null);

        // ExecuteUpdate bypasses change tracking, so the entity instance we loaded is now stale.
        // Detach it before returning so any caller that keeps this context and reads Subscriptions
        // back doesn't see (or clobber with a later save) values the database no longer holds.
        _db.Entry(sub).State = EntityState.Detached;

        return Result.Success(true);
    }

    // ---- broadcast in-app notifications ---------------------------------------------

    public async Task<Result<AnnouncementResult>> SendAnnouncementAsync(
        SendAnnouncement input, Guid? targetUserId, Guid sentByUserId, CancellationToken ct)
    {
        var title = input.Title?.Trim();
        var body = input.Body?.Trim();
        if (string.IsNullOrWhiteSpace(title)) return Error.Validation("A title is required.");
        if (string.IsNullOrWhiteSpace(body)) return Error.Validation("A message is required.");
        // Length limits apply to the trimmed text, so surrounding whitespace does not count.
        if (title.Length > 256) return Error.Validation("Title is too long (max 256 characters).");
        if (body.Length > 1024) return Error.Validation("Message is too long (max 1024 characters).");

        var link = string.IsNullOrWhiteSpace(input.LinkUrl) ? null : input.LinkUrl.Trim();
        // A leading "//" is rejected because browsers read it as a link to another host. Only
        // single-slash in-app paths get through.
        if (link is not null && (!link.StartsWith('/') || link.StartsWith("//", StringComparison.Ordinal)))
            return Error.Validation("Link must be a relative in-app path (e.g. /billing).");

        var audience = input.Audience?.Trim().ToLowerInvariant();
        // A null or blank audience fails this check, because it matches none of the three values.
        if (audience is not ("all" or "owners" or "user"))
            return Error.Validation("Audience must be 'all', 'owners' or 'user'.");

        if (audience == "user" && targetUserId is null)
            return Error.Validation("No user was found for that email.");

        // Every active membership is a potential recipient. Targets are collapsed to
        // distinct (business, user) pairs so a duplicated membership row doesn't
        // produce two copies of the same notification.
        var members = _db.BusinessMembers.AsNoTracking().IgnoreQueryFilters()
            .Where(m => m.IsActive);
        if (audience == "owners") members = members.Where(m => m.Role == MemberRole.Owner);
        // One user can belong to several businesses, so this can still yield several (business,
        // user) targets.
        if (audience == "user") members = members.Where(m => m.AegisUserId == targetUserId);

        var targets = await members
            .Select(m => new { m.BusinessId, m.AegisUserId })
            .Distinct()
            .ToListAsync(ct);

        // An empty audience ends here, before any broadcast or notification row is added.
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

        _db.UserNotifications.AddRange(targets.Select(t => new UserNotification
        {
            ContextBusinessId = t.BusinessId,
            AegisUserId = t.AegisUserId,
            Title = title,
            Body = body,
            LinkUrl = link,
            Importance = AppNotificationImportance.Info,
            IconKey = "megaphone",
            DedupeKey = $"announcement-{broadcast.Id:N}:{t.BusinessId:N}:{t.AegisUserId:N}",
            CreatedAtUtc = now,
        }));
        // The broadcast and all its notifications are saved in one call, before any push is
        // attempted.
        await _db.SaveChangesAsync(ct);

        // Native push is additive: the in-app rows above are the record, the notification
        // centre and unread count.
        var recipients = targets.Select(t => t.AegisUserId).Distinct().ToList();
        await _push.SendToUsersAsync(recipients,
            new PushMessage(title, body, link ?? "/notifications", $"announcement-{broadcast.Id:N}"), ct);

        return Result.Success(new AnnouncementResult(recipients.Count, targets.Count));
    }
}
