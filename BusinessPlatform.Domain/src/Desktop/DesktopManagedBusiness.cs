/*
 * Links a business to a licence and activation under a sync mode. It records the link and last
 * sync times, along with the latest heartbeat's pending and parked counts, health and its reason,
 * and the device's app version and name.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Desktop;

public class DesktopManagedBusiness : AuditableEntity
{
    public DesktopSyncMode Mode { get; set; }
    public Guid BusinessId { get; set; }
    public Guid LicenseId { get; set; }
    public Guid ActivationId { get; set; }
    public DateTimeOffset LinkedAtUtc { get; set; }
    public DateTimeOffset? LastSyncAtUtc { get; set; }

    /// <summary>
    /// These heartbeat fields are all nullable or default to zero, so a newly linked business that
    /// has not reported yet has no heartbeat data.
    /// </summary>
    public DateTimeOffset? HeartbeatAtUtc { get; set; }
    public DateTimeOffset? DeviceLastSyncAtUtc { get; set; }
    public int PendingCount { get; set; }
    public int ParkedCount { get; set; }
    public string? Health { get; set; }
    public string? HealthReason { get; set; }
    public string? HeartbeatAppVersion { get; set; }
    public string? HeartbeatDeviceName { get; set; }
}
