namespace BusinessPlatform.Desktop;

/// <summary>
/// The desktop edition's settings, bound from the "Desktop" section. Folders left unset fall under
/// <see cref="DataDirectory"/>.
/// </summary>
public sealed class DesktopOptions
{
    /// <summary>Runs this program as the desktop edition.</summary>
    public bool Enabled { get; set; }

    /// <summary>Which kind of install this is, one of <see cref="DesktopFlavors"/>.</summary>
    public string Flavor { get; set; } = DesktopFlavors.Lifetime;

    /// <summary>"windows" or "android"; read through DesktopPlatform.Normalize.</summary>
    public string? Platform { get; set; }

    public string AppVersion { get; set; } = "0";

    /// <summary>The cloud this desktop signs in to and syncs with.</summary>
    public string CloudApiUrl { get; set; } = "";

    /// <summary>
    /// The licence public key, taken only by a build that is told to (the embedded key comes first).
    /// </summary>
    public string? LicensePublicKeyPem { get; set; }

    /// <summary>The configured name of this computer, used until activation names it.</summary>
    public string DeviceName { get; set; } = Environment.MachineName;

    /// <summary>A host-given machine key, preferred over the machine's own identifiers.</summary>
    public string? DeviceKey { get; set; }

    /// <summary>
    /// The secret the local front door adds to LAN hub requests; unset refuses every LAN request.
    /// </summary>
    public string? LocalSecret { get; set; }

    public string DataDirectory { get; set; } = "desktop-data";

    private string? _licenseDirectory;
    public string LicenseDirectory
    {
        get => _licenseDirectory ?? Path.Combine(DataDirectory, "license");
        set => _licenseDirectory = value;
    }

    private string? _mediaDirectory;
    public string MediaDirectory
    {
        get => _mediaDirectory ?? Path.Combine(DataDirectory, "media");
        set => _mediaDirectory = value;
    }

    /// <summary>The address local media is served under; the sync store looks for this prefix.</summary>
    public string MediaPublicUrl { get; set; } = "http://media.cytanex.localhost/media";
}
