namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// The cloud's half of the conflict-capture surface: the item the desktop posts to
/// reconcile its mirror.
/// </summary>
public static class DesktopSyncItems
{
    /// <summary>
    /// Idempotent keep-absent for the capture ledger. Reserved under the
    /// <c>desktop.sync.</c> prefix.
    /// </summary>
    public const string SkipCapture = "desktop.sync.skip";
}
