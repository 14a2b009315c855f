namespace BusinessPlatform.Desktop;

/// <summary>
/// Which kind of EXE this is: <see cref="Lifetime"/> is the desktop you sign in,
/// pay, and manage yourself; <see cref="Cloud"/> is the computer next to a shop
/// that already pays for Cytanex Cloud.
/// </summary>
public static class DesktopFlavors
{
    /// <summary>
    /// These strings are compared as stored, so changing their spelling changes which flavor is
    /// read.
    /// </summary>
    public const string Lifetime = "lifetime";
    public const string Cloud = "cloud";
}
