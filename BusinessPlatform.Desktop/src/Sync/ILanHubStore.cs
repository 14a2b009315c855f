namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// An enabled hub: the shop, the protected form of its key, its next series number,
/// when it was turned on, and when its key was last rotated.
/// </summary>
public sealed record LanHubShop(Guid BusinessId, string KeyProtected, int NextSeries, DateTimeOffset EnabledAtUtc, DateTimeOffset? RotatedAtUtc);

/// <summary>
/// One tablet known to a hub. Revocation is this row: a revoked tablet stops syncing and rotating
/// the key stops anyone who already held the old one.
/// </summary>
public sealed record LanHubDevice(
    Guid BusinessId, string DeviceId, string DeviceName, string Series,
    DateTimeOffset FirstSeenUtc, DateTimeOffset? LastSeenUtc, DateTimeOffset? RevokedAtUtc,
    string KeyProtected = null)
{
    /// <summary>
    /// Revoked rows stay in the list; callers tell them apart by this flag.
    /// </summary>
    public bool IsRevoked => RevokedAtUtc.HasValue;
}
