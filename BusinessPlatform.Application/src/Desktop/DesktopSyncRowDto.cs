using BusinessPlatform.Domain.Desktop;

namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// Cloud-side view of a desktop business's sync status — one row per business that ever synced or
/// has licenses.
/// </summary>
/// <param name="Mode">Latest device-reported mode (currently informational; sync works either way).
/// </param>
/// <param name="LastSyncAtUtc">Most recent cloud snapshot upload for this business.</param>
/// <param name="DeviceLastSeenAtUtc">Most recent activation heartbeat across the business's keys.
/// </param>
/// <param name="Changes24h">Outbox entries accepted in the last 24h — activity, not divergence.</param>
/// <param name="Changes7d">The same over the trailing 7 days.</param>
/// <param name="CloudServicesUntilUtc">Cloud-sync entitlement end, drives the page's badge.</param>
/// <param name="Parked">Count of non-retryable parked cloud changes.</param>
/// <param name="Health">Device-reported health class (= the worst check status on the device).</param>
/// <param name="HealthReason">Short human explanation of <paramref name="Health"/>.</param>
public sealed record DesktopSyncRowDto(
    Guid BusinessId,
    string BusinessName,
    Guid LicenseId,
    DesktopLicenseKind Kind,
    string? CustomerName,
    string KeyHint,
    string DeviceName,
    string? AppVersion,
    DesktopSyncMode Mode,
    DateTimeOffset LinkedAtUtc,
    DateTimeOffset? LastSyncAtUtc,
    DateTimeOffset? DeviceLastSeenAtUtc,
    int Changes24h,
    int Changes7d,
    DateTimeOffset? CloudServicesUntilUtc,
    DateTimeOffset? HeartbeatAtUtc = null,
    DateTimeOffset? DeviceLastSyncAtUtc = null,
    int Pending = 0,
    int Parked = 0,
    string? Health = null,
    string? HealthReason = null);
