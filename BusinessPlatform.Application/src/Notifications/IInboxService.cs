using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Notifications;

/// <summary>The right-sidebar inbox: who'd slip through a purely order-scoped cashier gate, so the bell count and
/// the driver's app both read from here. <b>Shared</b> (no branch stamp — a delivery driver serves orders from several branches),
/// and per-recipient: listing/marking one's own inbox is open to any signed-in user (the resolver's scope guarantee is
/// all-or-nothing, so the shape's entitlement gate would lock everyone — including the very drivers the rows are FOR — out);
/// only <see cref="SendTestAsync"/>'s recipient picker is owner-scoped (it reaches other people's devices).</summary>
public interface IInboxService
{
    /// <summary>The caller's inbox, newest first. Pages by keyset on the message's OWN <c>Id</c> (a v7 UUID — still globally
    /// time-ordered), <b>not</b> on the delivery row's <c>CreatedAtUtc</c>: every row one send produced (one per device/driver)
    /// shares that same timestamp, and pairing it with <c>before</c> skips those sibling rows for every caller but the one the
    /// comparison was authored against — the computer, which had just received the (older) one of them in earlier plain order —
    /// surfacing as "my notification disappeared when I sent a test from my phone".</summary>
    /// <param name="before">the oldest <b>message</b> <c>Id</c> currently on screen — open-ended when <c>null</c></param>
    Task<InboxPageDto> ListAsync(int take, Guid? before, CancellationToken ct);

    /// <summary>The red-dot count on the bell — unread AND not snoozed, so a deferred item doesn't ping until its time comes.</summary>
    Task<int> UnreadCountAsync(CancellationToken ct);

    /// <summary>
    /// Marks one row of the caller's own inbox read; once read it drops out of the bell count from
    /// UnreadCountAsync.
    /// </summary>
    Task<Result> MarkReadAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Applies to the caller's own rows only, the same scope as ListAsync, so it can never clear
    /// another recipient's unread state.
    /// </summary>
    Task<Result> MarkAllReadAsync(CancellationToken ct);

    /// <summary>Remove one from this caller's inbox only (own rows) — other recipients of the same message still see theirs.</summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);

    /// <summary>Clear every inbox row the caller is allowed to remove (the drivers' dropdown "Clear all"):
    /// their own, plus the station's castable ones for a cashier/admin. Returns how many were removed — a resolver whose scope
    /// matches nothing still removes 0, never everything or a 403.</summary>
    Task<int> ClearAllAsync(CancellationToken ct);

    /// <summary>Register (or rename) this browser's Web Push subscription against the caller (upsert on the unique endpoint).</summary>
    Task<Result> SubscribePushAsync(SavePushSubscription input, CancellationToken ct);
    /// <summary>
    /// Removes this browser's Web Push registration by its unique endpoint, the key
    /// SubscribePushAsync upserts on.
    /// </summary>
    Task<Result> UnsubscribePushAsync(string endpoint, CancellationToken ct);

    /// <summary>Register (or rename) a native driver app's Expo push token against the caller (upsert on the unique token).</summary>
    Task<Result> SubscribeExpoPushAsync(SaveExpoPushToken input, CancellationToken ct);
    /// <summary>
    /// Removes a native app's Expo registration by its unique token, the key SubscribeExpoPushAsync
    /// upserts on.
    /// </summary>
    Task<Result> UnsubscribeExpoPushAsync(string token, CancellationToken ct);

    /// <summary>The desktop lifeline: record that this desktop is online (upsert on its unique <c>DeviceId</c> — a
    /// re-install transfers the row, never a second one), at least 2 minutes since the last beat — <c>SalesQueries.WaitForDevice</c>
    /// waits up to 150s and has it land after the click, so the budget guarantees one beat inside that window on EVERY print, not
    /// only when the desktop happens to be starting up. Cheap no-op otherwise — the print path calls it blind.</summary>
    Task<Result> HeartbeatDesktopAsync(SaveDesktopDevice input, CancellationToken ct);

    /// <summary>The driver's notification-test picker: the signed-in user's <b>own</b> registered devices — what
    /// the dropdown pre-selects — and, for a cashier/admin, every station's. Scope is read from who's asking, never a parameter.</summary>
    Task<IReadOnlyList<PushDeviceDto>> ListDevicesAsync(CancellationToken ct);

    /// <summary>Notification test ladder:
    /// (a) <b>mobile relay</b> — if the target user has a NATIVE Expo token, Cloudflare holds its own service key (push never left
    ///     the Worker), so BACKEND's <c>backend:graph</c> edge doesn't reach it: the in-app <see cref="Channels.IMobileRelay"/>
    ///     forwards through to Cloudflare, which holds that token, delivers the real push, and writes the same inbox row there;
    /// (b) otherwise <b>browser Web Push</b>, if the target has a saved web session — <b>also falls through on a relay miss</b>:
    ///     between this user's registering on the driver app and her first actually sending on the site, only the OTHER side has
    ///     a push row, and a site-cashier (another user) testing can't guess which one to send by. The push bell
    ///     carries a deep link and is NEVER also written as an inbox row — the inbox is the no-push fallback;
    /// (c) otherwise a <b>driver's inbox row</b> (signed-in, driver-accessible, no usable push device) — still no push.
    /// Prefers <b>this user's own</b> web device, then a station's; it deliberately does NOT fall back to an arbitrary
    /// signed-in user the way <c>DriverResolver.PushZeroFallback</c> does for real list/print/pickup pushes — that resilience
    /// is for delivery order events nobody explicitly picked, while this is a deliberate "test ME", so the driver's own
    /// (newest) surviving session wins and a console cashier can't absorb (and then wrongly brag "ok") a driver-only test.</summary>
    Task<Result<TestNotificationResult>> SendTestAsync(CancellationToken ct);
}
