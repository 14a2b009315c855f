namespace BusinessPlatform.Application.Desktop;

/// <summary>
/// The header names and replay paths shared by the server and the desktop sync
/// client.
/// </summary>
public static class DesktopSyncHeaders
{
    /// <summary>The sync outcome of a replay.</summary>
    public const string Outcome = "X-Cytanex-Sync";

    /// <summary>The license refusal code, see <see cref="DesktopLicenseCodes"/>.</summary>
    public const string License = "X-Cytanex-License";

    /// <summary>The canonical replay URL.</summary>
    public const string ReplayPath = "/api/desktop-sync/replay";

    /// <summary>
    /// Replays a sync wave as one batch.
    /// </summary>
    public const string ReplayBatchPath = "/api/desktop-sync/replay-batch";

    /// <summary>
    /// The server's replay id for one resolved item.
    /// </summary>
    public const string Cursor = "X-Cytanex-Sync-Cursor";
}
