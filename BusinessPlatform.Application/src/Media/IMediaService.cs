using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Media;

/// <summary>Uploaded images and files, stored and listed per owner.</summary>
public interface IMediaService
{
    /// <summary>
    /// Upload an image owned by ownerType and an optional ownerId; a rejected upload comes back as
    /// a failed Result.
    /// </summary>
    Task<Result<MediaAssetDto>> UploadImageAsync(Stream content, string fileName, string contentType,
        string folder, string ownerType, Guid? ownerId, CancellationToken ct);

    /// <summary>
    /// Same owner scheme as UploadImageAsync, for non-image files.
    /// </summary>
    Task<Result<MediaAssetDto>> UploadFileAsync(Stream content, string fileName, string contentType,
        string folder, string ownerType, Guid? ownerId, CancellationToken ct);

    /// <summary>An image owned by the platform rather than a tenant.</summary>
    Task<Result<MediaAssetDto>> UploadPlatformImageAsync(Stream content, string fileName, string contentType,
        string folder, CancellationToken ct);

    /// <summary>An image owned by one user.</summary>
    Task<Result<MediaAssetDto>> UploadUserImageAsync(Stream content, string fileName, string contentType,
        Guid userId, CancellationToken ct);

    /// <summary>
    /// One asset by id; a missing id comes back as a failed Result.
    /// </summary>
    Task<Result<MediaAssetDto>> GetAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// Takes a raw page and pageSize instead of PageRequest; a null ownerType lists every owner
    /// type.
    /// </summary>
    Task<PagedResult<MediaAssetDto>> ListAsync(string? ownerType, int page, int pageSize, CancellationToken ct);

    /// <summary>
    /// Removes one asset; the outcome for a missing id is carried by the Result.
    /// </summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}
