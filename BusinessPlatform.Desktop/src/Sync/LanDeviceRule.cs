namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// How a hub answers a device.
/// </summary>
public enum LanDeviceRule
{
    /// <summary>
    /// Explicit numbers keep stored or sent values stable across reorderings.
    /// </summary>
    Pairing = 0,

    Paired = 1,
}
