namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// Who this computer is on a local network.
/// </summary>
public interface ILanHubIdentity
{
    /// <summary>
    /// Identifies this device in the Device header of signed hub requests.
    /// </summary>
    string DeviceId { get; }
    string DeviceName { get; }
    /// <summary>
    /// Null when this computer has no license or activation.
    /// </summary>
    Guid? LicenseId { get; }
    Guid? ActivationId { get; }
}
