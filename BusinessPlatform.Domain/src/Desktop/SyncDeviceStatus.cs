/*
 * Holds a plain report of one device's pending and attention counts for a business and user, with
 * the time it was reported.
 */
namespace BusinessPlatform.Domain.Desktop;

public class SyncDeviceStatus
{
    public Guid BusinessId { get; set; }
    public string DeviceId { get; set; } = default!;
    public string? DeviceName { get; set; }
    public Guid UserId { get; set; }
    public int Pending { get; set; }
    public int Attention { get; set; }
    public DateTimeOffset ReportedAtUtc { get; set; }
}
