namespace BusinessPlatform.Domain.Desktop;

public static class LifetimeCloud
{
    /// <summary>Cloud services are on when the licence carries cloud sync and, if a cut-off is set, it has not passed.</summary>
    public static bool IsOn(IReadOnlyCollection<string> entitlements, DateTimeOffset? until, DateTimeOffset now) =>
        entitlements.Contains(DesktopEntitlements.CloudSync) && (!until.HasValue || now <= until.Value);
}
