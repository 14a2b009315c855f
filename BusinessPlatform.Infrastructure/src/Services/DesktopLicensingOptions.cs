namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Configuration for the desktop activation system.
/// </summary>
public sealed class DesktopLicensingOptions
{
    /// <summary>
    /// Configuration section these options bind from; the error message refers to the key as
    /// DesktopLicensing:SigningKeyPem.
    /// </summary>
    public const string SectionName = "DesktopLicensing";

    // EC private key in PEM form. Supports literal \n escape sequences so the key can be set as a
    // single-line value. Empty = desktop licensing disabled.
    public string SigningKeyPem { get; set; } = "";

    // How many replacement activations one account may make within any
    // ReplacementWindowDays-day period.
    public int ReplacementsPerWindow { get; set; } = 2;
    /// <summary>
    /// Length in days of the window that ReplacementsPerWindow counts over.
    /// </summary>
    public int ReplacementWindowDays { get; set; } = 30;
}
