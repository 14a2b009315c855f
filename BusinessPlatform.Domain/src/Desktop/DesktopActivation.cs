/*
 * Records one device activation under a desktop licence: the device id, an optional fingerprint
 * hash, descriptive fields, a platform and series code, and activation, last-seen and deactivation
 * times.
 */
using BusinessPlatform.Domain.Common;
namespace BusinessPlatform.Domain.Desktop;

public class DesktopActivation : AuditableEntity
{
    public Guid LicenseId { get; set; }
    public DesktopLicense License { get; set; } = default!;

    public string DeviceId { get; set; } = default!;
    public string? FingerprintHash { get; set; }
    public string? DeviceName { get; set; }
    public string? AppVersion { get; set; }
    public string? OsVersion { get; set; }
    /// <summary>
    /// The default PC1 begins with the PC prefix that DesktopPlatform.SeriesPrefix returns for
    /// Windows, which matches the Windows default of Platform.
    /// </summary>
    public string SeriesCode { get; set; } = "PC1";
    public string Platform { get; set; } = DesktopPlatform.Windows;

    public DateTimeOffset ActivatedAtUtc { get; set; }
    public DateTimeOffset LastSeenAtUtc { get; set; }
    public DateTimeOffset? DeactivatedAtUtc { get; set; }
    public string? DeactivationReason { get; set; }

    /// <summary>
    /// Computed from the deactivation stamp. Setting DeactivatedAtUtc to any value makes the
    /// activation inactive, and clearing it makes the activation active again.
    /// </summary>
    public bool IsActive => !DeactivatedAtUtc.HasValue;
}
