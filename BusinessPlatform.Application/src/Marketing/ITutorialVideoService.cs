using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// Tutorial videos: edited in admin, listed for the public site, with uploads validated before
/// storage.
/// </summary>
public interface ITutorialVideoService
{
    /// <summary>Active videos, manual order first — for the public site.</summary>
    Task<IReadOnlyList<TutorialVideoDto>> ListPublishedAsync(CancellationToken ct);

    /// <summary>All videos, inactive included — the admin management list.</summary>
    Task<IReadOnlyList<TutorialVideoDto>> ListAllAsync(CancellationToken ct);

    /// <summary>
    /// Create and update share one input shape; failures come back as a Result.
    /// </summary>
    Task<Result<TutorialVideoDto>> CreateAsync(UpsertTutorialVideoInput input, CancellationToken ct);
    /// <summary>
    /// The id picks the video to overwrite with the input's fields.
    /// </summary>
    Task<Result<TutorialVideoDto>> UpdateAsync(Guid id, UpsertTutorialVideoInput input, CancellationToken ct);

    /// <summary>Idempotent: deleting a missing video is a no-op.</summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// Validate an upload request and mint the storage target for it. Pure — it
    /// touches neither storage nor the database, so it stays synchronous. Returns
    /// a Fail when the file shape is wrong (not a video, over the size cap).
    /// </summary>
    Result<TutorialUploadTicket> CreateUploadTicket(TutorialUploadRequest input);
}
