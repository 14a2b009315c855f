namespace BusinessPlatform.Desktop.Sync;

/// <summary>สถานะซิงก์กับ Cloud</summary>
public sealed record SyncStatus(
    bool Entitled,
    bool SignedIn,
    string? CloudEmail,
    IReadOnlyList<SyncLinkStatus> Links,
    IReadOnlyList<DuplicateReview>? Reviews = null);
