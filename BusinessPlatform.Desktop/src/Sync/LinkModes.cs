namespace BusinessPlatform.Desktop.Sync;

/// <summary>How a computer uses Cytanex Cloud.</summary>
public static class LinkModes
{
    /// <summary>
    /// In DesktopCloudTeamBridge, only Shared links send team changes to the cloud.
    /// </summary>
    public const string Exclusive = "exclusive";

    public const string Shared = "shared";
}
