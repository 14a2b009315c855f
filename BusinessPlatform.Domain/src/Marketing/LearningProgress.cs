using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Marketing;

/// <summary>Per-account completion + resume state for the learning pages (marketing v0.3).
/// <c>ItemKey</c> identifies a video ("asan-gutti/video-1") or a reading chapter
/// ("asan-gutti/chapter-3"); one row per (account, item) via AegisUserId + ItemKey.
/// Control-plane (no TenantId) — progress follows the Aegis account across businesses,
/// hence <see cref="EntityBase"/> rather than <c>TenantEntity</c>.</summary>
public class LearningProgress : EntityBase
{
    /// <summary>
    /// One row per account and ItemKey.
    /// </summary>
    public Guid AegisUserId { get; set; }

    /// <summary>Stable key: "&lt;guide-slug&gt;/&lt;video-or-chapter-slug&gt;".</summary>
    public string ItemKey { get; set; }

    /// <summary>
    /// Null until the item is finished.
    /// </summary>
    public DateTimeOffset? CompletedAtUtc { get; set; }

    /// <summary>Last playback position in whole seconds (resume-where-you-left-off).</summary>
    public int PositionSeconds { get; set; }

    /// <summary>
    /// When the progress was last saved.
    /// </summary>
    public DateTimeOffset UpdatedAtUtc { get; set; }
}
