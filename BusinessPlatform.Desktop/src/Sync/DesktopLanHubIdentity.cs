/*
 * Presents the license manager's device and license details as the local LAN-sync identity,
 * reading them anew on each property access so they follow the manager's current state.
 */
using BusinessPlatform.Desktop.Licensing;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>The Desktop licensing-manager identity seam: the local LAN-sync identity.</summary>
public sealed class DesktopLanHubIdentity : ILanHubIdentity
{
    private DesktopLicenseManager licenses;

    public DesktopLanHubIdentity(DesktopLicenseManager licenses)
    {
        this.licenses = licenses;
    }

    public string DeviceId => licenses.Device.DeviceId;

    public string DeviceName => licenses.DeviceName;

    /// <summary>
    /// Null when the current license has no claims, rather than throwing.
    /// </summary>
    public Guid? LicenseId => licenses.Current.Claims?.LicenseId;

    public Guid? ActivationId => licenses.Current.Claims?.ActivationId;
}
