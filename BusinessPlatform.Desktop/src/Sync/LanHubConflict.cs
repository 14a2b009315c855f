namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// Why a shop is already linked. <see cref="None"/> means the shop is free.
/// </summary>
public enum LanHubConflict
{
    /// <summary>
    /// Nonzero values each block linking the shop again; they are numbered so saved values keep
    /// their meaning.
    /// </summary>
    None = 0,
    /// <summary>It already syncs with Cytanex Cloud.</summary>
    CloudLinked = 1,
    /// <summary>It already hosts itself as a hub.</summary>
    ShopIsHub = 2,
    /// <summary>It already follows another computer's hub.</summary>
    ShopIsHubClient = 3,
    /// <summary>A desktop shared with Cytanex Cloud.</summary>
    CloudShared = 4,
}
