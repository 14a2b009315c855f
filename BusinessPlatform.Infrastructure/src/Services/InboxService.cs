using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Notifications;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>The header bell's inbox: newest-first feed, unread badge, read/delete controls and
/// push device registrations. Everything is scoped to the caller's user id; the business is
/// already fixed to her once she is signed in to *this* app.</summary>
public sealed class InboxService : IInboxService
{
    private const int MaxPageSize = 50;

    private readonly AppDbContext _db;
    private readonly ICurrentUser _user;
    private readonly IPushSender _push;
    private readonly ITenantContext _tenant;

    // A desktop app counts as online if it checked in within this window.
    private static readonly TimeSpan DesktopOnlineWindow = TimeSpan.FromMinutes(3);

    // Cooldown on the visible test alert, so a fast double-tap doesn't spray two identical
    // alerts onto every device. Long enough to swallow a double-tap, short enough that
    // nobody feels rate-limited.
    private static readonly TimeSpan TestCooldown = TimeSpan.FromSeconds(8);

    public InboxService(AppDbContext db, ICurrentUser user, IPushSender push, ITenantContext tenant)
    {
        _db = db;
        _user = user;
        _push = push;
        _tenant = tenant;
    }

    public async Task<InboxPageDto> ListAsync(int take, Guid? before, CancellationToken ct)
    {
        // Out-of-range sizes are clamped rather than rejected: 0 or a negative becomes 1, and 500
        // becomes 50.
        take = Math.Clamp(take, 1, MaxPageSize);
        var uid = _user.UserId;

        // TenantEntity.Id is Guid.CreateVersion7(): it orders by creation time, so one
        // keyset predicate is the whole pager — stable while new rows arrive, no OFFSET
        // that walks a second page N rows further every time she taps for more.
        var q = before is { } cursor
            ? _db.UserNotifications.FromSql($"SELECT * FROM user_notifications WHERE \"Id\" < {cursor}").AsNoTracking()
            : _db.UserNotifications.AsNoTracking();
        var owned = q.Where(n => n.AegisUserId == uid);
        // One extra row is fetched only to learn whether another page exists. With take = 20 the
        // query asks for 21, and a 21st row means hasMore.
        var page = owned
            .OrderByDescending(n => n.Id)
            .Take(take + 1);

        var items = await page.Select(n => new UserNotificationDto(
                n.Id, n.Type, n.Title, n.Body, n.LinkUrl, n.ReadAtUtc != null, n.CreatedAtUtc))
            .ToListAsync(ct);

        // The extra row is dropped here, so the page never holds more than take items.
        var hasMore = items.Count > take;
        if (hasMore) items.RemoveAt(items.Count - 1);

        // The unread badge counts across the user's whole inbox, not just this page, so it is the
        // same whatever cursor was passed.
        var unread = await UnreadCountAsync(ct);
        return new InboxPageDto(items, unread, hasMore);
    }

    public Task<int> UnreadCountAsync(CancellationToken ct)
    {
        var uid = _user.UserId;
        return _db.UserNotifications
            .AsNoTracking()
            .Where(n => n.AegisUserId == uid && n.ReadAtUtc == null)
            .CountAsync(ct);
    }

    public async Task<Result> MarkReadAsync(Guid id, CancellationToken ct)
    {
        var uid = _user.UserId;
        // ExecuteUpdate writes straight to the database and skips the change tracker. The
        // ReadAtUtc == null filter keeps the first read time on a repeat call. An unknown id or
        // another user's row changes nothing and still returns Success.
        await _db.UserNotifications
            .Where(n => n.Id == id && n.AegisUserId == uid && n.ReadAtUtc == null)
            .ExecuteUpdateAsync(s => s.SetProperty(n => n.ReadAtUtc, DateTimeOffset.UtcNow), ct);
        return Result.Success();
    }

    public async Task<Result> MarkAllReadAsync(CancellationToken ct)
    {
        var uid = _user.UserId;
        // Only unread rows are stamped, so rows already read keep their original ReadAtUtc.
        await _db.UserNotifications
            .Where(n => n.AegisUserId == uid && n.ReadAtUtc == null)
            .ExecuteUpdateAsync(s => s.SetProperty(n => n.ReadAtUtc, DateTimeOffset.UtcNow), ct);
        return Result.Success();
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var uid = _user.UserId;
        // A missing id, or one owned by another user, deletes nothing and still succeeds, so a
        // repeated delete is harmless.
        await _db.UserNotifications
            .Where(n => n.Id == id && n.AegisUserId == uid)
            .ExecuteDeleteAsync(ct);
        return Result.Success();
    }

    public Task<int> ClearAllAsync(CancellationToken ct)
    {
        var uid = _user.UserId;
        // Returns the number of rows removed. An empty inbox gives 0, not an error.
        return _db.UserNotifications.Where(n => n.AegisUserId == uid).ExecuteDeleteAsync(ct);
    }

    public async Task<Result> SubscribePushAsync(SavePushSubscription input, CancellationToken ct)
    {
        // All three fields are needed to encrypt a Web Push payload, so a subscription missing any
        // of them is refused before anything is stored.
        if (string.IsNullOrWhiteSpace(input.Endpoint)
            || string.IsNullOrWhiteSpace(input.P256dh)
            || string.IsNullOrWhiteSpace(input.Auth))
        {
            return Result.Failure(Error.Validation("Endpoint, p256dh and auth are required."));
        }

        // Never send a push to anything that isn't a real absolute https URL — a garbage
        // "endpoint" would make the server half POST arbitrary URLs.
        if (!Uri.TryCreate(input.Endpoint, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            return Result.Failure(Error.Validation("Invalid push endpoint."));
        }

        var uid = _user.UserId;
        var now = DateTimeOffset.UtcNow;

        // Endpoints are globally unique (browsers mint them), so this upserts by endpoint —
        // a device that logs in as another user re-parents its subscription instead of
        // duplicating it.
        var existing = await _db.PushSubscriptions
            .FirstOrDefaultAsync(s => s.Endpoint == input.Endpoint, ct);

        if (existing is null)
        {
            // The new row is tracked here and only written by the SaveChangesAsync below.
            _db.PushSubscriptions.Add(new UserPushSubscription
            {
                AegisUserId = uid,
                Endpoint = input.Endpoint,
                P256dh = input.P256dh,
                Auth = input.Auth,
                UserAgent = Truncate(input.UserAgent, 256),
                CreatedAtUtc = now,
                LastSeenAtUtc = now,
            });
        }
        else
        {
            // Re-parenting moves the subscription to the current user. Fresh keys replace the old
            // ones because the browser may rotate them when it resubscribes.
            existing.AegisUserId = uid;
            existing.P256dh = input.P256dh;
            existing.Auth = input.Auth;
            existing.UserAgent = Truncate(input.UserAgent, 256);
            existing.LastSeenAtUtc = now;
            // A successful resubscribe clears the failure count, so earlier failed sends don't
            // count against the renewed subscription.
            existing.FailCount = 0;
        }

        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<Result> UnsubscribePushAsync(string endpoint, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return Result.Failure(Error.Validation("Endpoint is required."));
        }

        // Scoped to her too, not just the endpoint: a stale or guessed endpoint must never let
        // one account unsubscribe another account's device.
        var uid = _user.UserId;
        await _db.PushSubscriptions
            .Where(s => s.Endpoint == endpoint && s.AegisUserId == uid)
            .ExecuteDeleteAsync(ct);
        return Result.Success();
    }

    // --- Expo (native iOS/Android) -----------------------------------------------------------

    public async Task<Result> SubscribeExpoPushAsync(SaveExpoPushToken input, CancellationToken ct)
    {
        // Only presence is checked. The token's format is not validated here.
        if (string.IsNullOrWhiteSpace(input.Token))
        {
            return Result.Failure(Error.Validation("Token is required."));
        }

        var uid = _user.UserId;
        var now = DateTimeOffset.UtcNow;

        // Tokens are globally unique, so this upserts by token — a device that signs in as
        // another account re-parents its token instead of duplicating it.
        var existing = await _db.ExpoPushTokens
            .FirstOrDefaultAsync(t => t.Token == input.Token, ct);

        if (existing is null)
        {
            // A first sighting of a token creates the row. Both timestamps start at the same now.
            _db.ExpoPushTokens.Add(new UserExpoPushToken
            {
                AegisUserId = uid,
                Token = input.Token,
                DeviceName = Truncate(input.DeviceName, 256),
                CreatedAtUtc = now,
                LastSeenAtUtc = now,
            });
        }
        else
        {
            // Re-parenting moves the token to the current user and clears its failure count, like
            // the Web Push upsert above.
            existing.AegisUserId = uid;
            existing.DeviceName = Truncate(input.DeviceName, 256);
            existing.LastSeenAtUtc = now;
            existing.FailCount = 0;
        }

        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<Result> UnsubscribeExpoPushAsync(string token, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return Result.Failure(Error.Validation("Token is required."));
        }

        // Scoped to her too: a guessed token must never let one account delete another's device.
        var uid = _user.UserId;
        await _db.ExpoPushTokens
            .Where(t => t.Token == token && t.AegisUserId == uid)
            .ExecuteDeleteAsync(ct);
        return Result.Success();
    }

    // --- desktop app -------------------------------------------------------------------------

    public async Task<Result> HeartbeatDesktopAsync(SaveDesktopDevice input, CancellationToken ct)
    {
        // The id is trimmed before the check, so "  abc  " is stored as "abc" and whitespace-only
        // ids are rejected as empty.
        var id = input.DeviceId?.Trim();
        if (string.IsNullOrEmpty(id) || id.Length > 64)
        {
            return Result.Failure(Error.Validation("A device id of 1-64 characters is required."));
        }

        var uid = _user.UserId;
        var now = DateTimeOffset.UtcNow;

        // Keyed (owner, DeviceId): one stable id per install — app restarts are
        // heartbeats, not new devices.
        var existing = await _db.DesktopDevices
            .FirstOrDefaultAsync(d => d.AegisUserId == uid && d.DeviceId == id, ct);

        // Unlike push rows, a desktop device is matched per owner, so the same DeviceId under
        // another account becomes a separate row and is never re-parented.
        if (existing is null)
        {
            _db.DesktopDevices.Add(new UserDesktopDevice
            {
                AegisUserId = uid,
                DeviceId = id,
                Name = Truncate(input.Name, 256),
                AppVersion = Truncate(input.AppVersion, 32),
                CreatedAtUtc = now,
                LastSeenAtUtc = now,
            });
        }
        else
        {
            // The owner is not reassigned, because the lookup already matched on it.
            existing.Name = Truncate(input.Name, 256);
            existing.AppVersion = Truncate(input.AppVersion, 32);
            existing.LastSeenAtUtc = now;
        }

        // A heartbeat racing itself (two windows from one install) can both see "no row" and
        // one insert loses to the unique index — that is the same device, same truth, so it
        // resolves to a no-op, not an error. Any other failure still surfaces.
        try
        {
            // If the race is lost, the catch swallows the error, so this request's Name and
            // AppVersion may not be saved. The winning heartbeat's values stand.
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException ex) when (ex.InnerException is Npgsql.PostgresException { SqlState: "23505" })
        {
            // unique_violation on the composite key: a concurrent heartbeat won the same row.
        }

        return Result.Success();
    }

    public async Task<IReadOnlyList<PushDeviceDto>> ListDevicesAsync(CancellationToken ct)
    {
        var uid = _user.UserId;

        var subs = await _db.PushSubscriptions.AsNoTracking()
            .Where(s => s.AegisUserId == uid)
            .Select(s => new { s.UserAgent, s.LastSeenAtUtc })
            .ToListAsync(ct);
        var expo = await _db.ExpoPushTokens.AsNoTracking()
            .Where(t => t.AegisUserId == uid)
            .Select(t => new { t.DeviceName, t.LastSeenAtUtc })
            .ToListAsync(ct);
        var desktop = await _db.DesktopDevices.AsNoTracking()
            .Where(d => d.AegisUserId == uid)
            .Select(d => new { d.Name, d.LastSeenAtUtc })
            .ToListAsync(ct);

        // The three device kinds are merged in memory after three separate queries and sorted
        // most-recently-seen first across all of them. A blank name falls back to a generic label.
        var devices = subs
            .Select(s => new PushDeviceDto("web", DeviceLabels.Browser(s.UserAgent), s.LastSeenAtUtc))
            .Concat(expo.Select(t => new PushDeviceDto(
                "phone", string.IsNullOrWhiteSpace(t.DeviceName) ? "Phone" : t.DeviceName, t.LastSeenAtUtc)))
            .Concat(desktop.Select(d => new PushDeviceDto(
                "desktop", string.IsNullOrWhiteSpace(d.Name) ? "Desktop app" : d.Name, d.LastSeenAtUtc)))
            .OrderByDescending(d => d.LastSeenAtUtc)
            .ToList();

        return devices;
    }

    public async Task<Result<TestNotificationResult>> SendTestAsync(CancellationToken ct)
    {
        var uid = _user.UserId;
        var now = DateTimeOffset.UtcNow;

        // Cooldown, matched on the title: test alerts are the only ones with this title,
        // and a double-tap is the only producer that fires within the window.
        var recent = now - TestCooldown;
        // The title literal must stay identical to the one written below. If the two differ, the
        // cooldown never matches and stops working.
        var cooling = await _db.UserNotifications.AsNoTracking()
            .AnyAsync(n => n.AegisUserId == uid && n.Title == "Test notification · টেস্ট নোটিফিকেশন" && n.CreatedAtUtc > recent, ct);
        if (cooling)
        {
            return Result.Failure<TestNotificationResult>(
                Error.Validation("Please wait a few seconds before sending another test."));
        }

        // One durable row for the bell. Sequential awaits only: the calls share the one
        // scoped AppDbContext, so nothing here may be concurrent.
        _db.UserNotifications.Add(new UserNotification
        {
            BusinessId = _tenant.BusinessId,
            AegisUserId = uid,
            Type = UserNoticeType.System,
            Title = "Test notification · টেস্ট নোটিফিকেশন",
            Body = "If you can read this, notifications reach this device.",
            LinkUrl = "/settings?tab=notifications",
            DedupeKey = null,
            CreatedAtUtc = now,
        });
        // The inbox row is saved before any push is attempted, so the bell shows the test even
        // when every push fails.
        await _db.SaveChangesAsync(ct);

        var results = new List<PushDeviceResult>();

        // Web Push + Expo Push, each independent and best-effort; per-device
        // outcomes come back.
        var pushBell = await _push.SendTestAsync(uid, new PushMessage(
            "Test notification · টেস্ট নোটিফিকেশন",
            "If you can read this, notifications reach this device.",
            "/settings?tab=notifications",
            Tag: $"test-{Guid.CreateVersion7():N}"), ct);
        results.AddRange(pushBell);

        // A desktop row is judged by when its app last checked in.
        var desktops = await _db.DesktopDevices.AsNoTracking()
            .Where(d => d.AegisUserId == uid)
            .OrderByDescending(d => d.LastSeenAtUtc)
            .ToListAsync(ct);
        foreach (var d in desktops)
        {
            // Age is measured from this call's now. A device last seen 3 minutes ago counts as
            // online, and one seen 3 minutes 1 second ago does not.
            var age = now - d.LastSeenAtUtc;
            var label = string.IsNullOrWhiteSpace(d.Name) ? "Desktop app" : d.Name;
            // Desktop outcomes are inferred from the last check-in, not from a delivery. No push
            // is sent to the desktop app here.
            results.Add(age <= DesktopOnlineWindow
                ? new PushDeviceResult(
                    "desktop",
                    label,
                    Ok: true,
                    Detail: "The app is open; the alert appears within about 30 seconds.")
                : new PushDeviceResult(
                    "desktop",
                    label,
                    Ok: false,
                    Detail: $"Last seen {DeviceLabels.Ago(age)}. It shows this alert the next time the app is open."));
        }

        return Result.Success<TestNotificationResult>(new TestNotificationResult(results));
    }

    /// <summary>
    /// Cuts at a UTF-16 code-unit count, so a surrogate pair that straddles the limit is split.
    /// Null passes through as null.
    /// </summary>
    private static string? Truncate(string? s, int max) =>
        s is null ? null : (s.Length <= max ? s : s[..max]);
}
