namespace BusinessPlatform.Application.Notifications;

/// <summary>Browser <b>Web Push</b> transport — the middle rung of the ladder, between the realtime socket and the
/// inbox-only fallback. Delivery is best-effort and grey: it never throws (a push service that's gone, a bad receipt or an
/// unconfigured VAPID key must not fail the print/hold/start/complete transaction that triggered it — the inbox row was already
/// written next to it), and it REFUSES to run when VAPID is unconfigured rather than invent keys.
/// The bell is <b>never</b> an inbox row: the rung is bell when a browser can receive this, else inbox.</summary>
public interface IPushSender
{
    /// <summary>The <b>public</b> half of the VAPID key — the only key that ever leaves the server (the frontend calls
    /// <c>pushManager.subscribe</c> with it). Null = not configured: <see cref="Enabled"/> is then false too.</summary>
    bool Enabled { get; }
    /// <summary>
    /// Null when VAPID is not configured; Enabled is then false too, and the server never generates
    /// a key pair in its place.
    /// </summary>
    string? PublicKey { get; }

    /// <summary>Push <paramref name="message"/> to every registered device of these users (a driver may have several — phone and
    /// desktop should ring together). An identity with no registered device is simply skipped; never throws.</summary>
    Task SendToUsersAsync(IReadOnlyCollection<Guid> userIds, PushMessage message, CancellationToken ct);

    /// <summary>Send to the <b>signed-in user's own</b> registered devices — the in-app notification test. A Web Push registration
    /// and a native Expo registration are different storage shapes, but one user's Test action exercises both; the result is
    /// per registered device either way.</summary>
    Task<IReadOnlyList<PushDeviceResult>> SendTestAsync(Guid userId, PushMessage message, CancellationToken ct);
}
