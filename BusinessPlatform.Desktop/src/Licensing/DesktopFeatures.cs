namespace BusinessPlatform.Desktop.Licensing;

/// <summary>
/// Catalog of features the desktop install can unlock.
///
/// Server-only features are never unlocked on the desktop, no matter what the
/// plan says.
/// </summary>
public static class DesktopFeatures
{
    /// <summary>Features that require the cloud and cannot run on the desktop.</summary>
    public static readonly IReadOnlySet<string> CloudOnly = new HashSet<string>(StringComparer.Ordinal)
    {
        "online_store",
        "report_online_store",
        "customer_links",
        "ai",
    };
}
