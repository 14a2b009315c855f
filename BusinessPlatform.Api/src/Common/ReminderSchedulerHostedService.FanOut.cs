using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Common;

public sealed partial class ReminderSchedulerHostedService : BackgroundService
{
    /// <summary>
    /// Fans the collected notices out to every active seat whose role grants the needed bits,
    /// as in-app notifications plus push. Idempotent via the per-day dedupe key.
    /// </summary>
    private async Task FanOutNoticesAsync(
        AppDbContext db,
        AegisDbContext aegis,
        IPushSender push,
        List<BusinessNotice> notices,
        DateOnly today,
        CancellationToken ct)
    {
        var businessIds = notices.Select(n => n.BusinessId).Distinct().ToList();

        // Recipients = every active seat in those businesses, noting whether it is branch-pinned.
        var seats = await db.BusinessMembers.AsNoTracking().IgnoreQueryFilters()
            .Where(m => businessIds.Contains(m.BusinessId) && m.IsActive)
            .Select(m => new { m.BusinessId, m.AegisUserId, Pinned = m.BranchId != null })
            .ToListAsync(ct);
        // A user holding several seats in one business counts once here, so they get one notice
        // per reminder.
        var recipients = seats.Select(m => new { m.BusinessId, m.AegisUserId }).Distinct().ToList();
        // Seats pinned to a branch — skipped for the subscription reminders below.
        var pinnedSeats = seats
            .Where(m => m.Pinned)
            .Select(m => (m.BusinessId, m.AegisUserId))
            .ToHashSet();
        // With no active seats in any business, there is nothing to write or push.
        if (recipients.Count == 0)
        {
            return;
        }

        // Resolve the union of needed bits once, then check per (recipient, notice).
        var perms = recipients.ToLookup(m => m.BusinessId, m => m.AegisUserId);
        // The needed bits from every notice type are combined so access is resolved in a single
        // call rather than once per notice.
        var allPerms = notices.SelectMany(n => PermissionsFor(n.Type)).Distinct().ToList();
        var access = await LoadPermissionIndexAsync(
            aegis, allPerms, recipients.Select(m => m.AegisUserId).Distinct().ToList(), ct);

        // Owner of each business.
        var owners = await db.Businesses.AsNoTracking().IgnoreQueryFilters()
            .Where(b => businessIds.Contains(b.Id))
            .Select(b => new { b.Id, b.OwnerUserId })
            .ToListAsync(ct);
        var ownerByBiz = owners.ToDictionary(o => o.Id, o => o.OwnerUserId);

        // Already notified today for these dedupe keys → skip (idempotent re-runs). Keys are
        // unique per day, so matching on key alone is exact for today's window.
        var todayKeys = notices.Select(n => n.DedupeKey ?? DedupeKey(n.Type, today)).Distinct().ToList();
        var already = await db.UserNotifications.AsNoTracking().IgnoreQueryFilters()
            .Where(n => n.DedupeKey != null
                        && todayKeys.Contains(n.DedupeKey)
                        && businessIds.Contains(n.BusinessId))
            .Select(n => new { n.BusinessId, n.AegisUserId, n.DedupeKey })
            .ToListAsync(ct);
        var sentToday = already.Select(e => (e.BusinessId, e.AegisUserId, e.DedupeKey!)).ToHashSet();

        // One timestamp is shared by the whole batch, so every row from this run has the same
        // CreatedAtUtc.
        var now = DateTimeOffset.UtcNow;
        var rows = new List<Domain.Notifications.UserNotification>();
        var withheld = 0;
        foreach (var n in notices)
        {
            var key = n.DedupeKey ?? DedupeKey(n.Type, today);
            var needed = PermissionsFor(n.Type);
            var ownerId = ownerByBiz.GetValueOrDefault(n.BusinessId);
            // A business with no active seats yields an empty sequence from the lookup, and its
            // notices create nothing.
            foreach (var userId in perms[n.BusinessId])
            {
                // A business missing from ownerByBiz gets the default owner value, so its members
                // go through the normal permission check.
                var isOwner = userId == ownerId;
                // Owner ⇒ full access; otherwise need every relevant bit.
                if (!isOwner && !needed.All(p => access.Allows(userId, p)))
                {
                    // This counter also includes the branch-pinned skips below, not just
                    // permission failures.
                    withheld++;
                    continue;
                }

                // Branch-pinned seats don't get subscription reminders (see above).
                if (!isOwner
                    && (n.Type is Domain.Enums.UserNoticeType.SubscriptionRenewal
                        or Domain.Enums.UserNoticeType.SubscriptionGrace)
                    && pinnedSeats.Contains((n.BusinessId, userId)))
                {
                    withheld++;
                    continue;
                }

                // The key is built exactly as in todayKeys, so a row saved on an earlier run for
                // the same reminder and day is found here.
                if (sentToday.Contains((n.BusinessId, userId, key)))
                {
                    continue;
                }

                rows.Add(new Domain.Notifications.UserNotification
                {
                    BusinessId = n.BusinessId,
                    AegisUserId = userId,
                    Type = n.Type,
                    Title = n.Title,
                    Body = n.Body,
                    LinkUrl = n.Link,
                    DedupeKey = key,
                    CreatedAtUtc = now,
                });
            }
        }

        if (rows.Count == 0)
        {
            return;
        }

        db.UserNotifications.AddRange(rows);
        try
        {
            // The batch is saved in one call, so a failure saves no rows and the push loop below
            // never runs.
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException pg
                                           && pg.SqlState == "23505")
        {
            // A concurrent notifier added one of these dedupe keys between our read and this
            // insert. The existing row already did the work — skip the cycle; no per-row retry.
            _log.LogInformation(
                "Reminder fan-out lost a dedupe race; skipping this cycle.");
            return;
        }

        _log.LogInformation(
            "Reminder scheduler created {Count} notifications for {Businesses} businesses ({Withheld} withheld on permissions).",
            rows.Count, businessIds.Count, withheld);

        // Push rides alongside the in-app rows, one send per distinct message.
        foreach (var group in rows.GroupBy(r => new { r.Type, r.Title, r.Body, r.LinkUrl, r.DedupeKey }))
        {
            var recipientIds = group.Select(g => g.AegisUserId).Distinct().ToList();
            await push.SendToUsersAsync(recipientIds,
                new PushMessage(group.Key.Title, group.Key.Body, group.Key.LinkUrl, group.Key.DedupeKey), ct);
        }
    }
}
