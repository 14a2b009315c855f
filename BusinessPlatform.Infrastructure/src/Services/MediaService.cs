using System.Text.Json;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Media;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Media;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Storage;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Media register + uploads. Images go through the storage service (variants);
/// other files are stored as-is with their real content type.
/// </summary>
public sealed class MediaService : IMediaService
{
    private readonly AppDbContext _db;
    private readonly IStorageService _storage;

    // Quy ước owner_type: "platform" = asset nền tảng (dùng ở cấp nền tảng và dựng site —
    // thuộc Tenant 0); "User" dùng chung bảng media_assets (owner_id = Identity user).
    private const string PlatformOwnerType = "platform";
    private const string UserOwnerType = "User";

    public MediaService(AppDbContext db, IStorageService storage)
    {
        _db = db;
        _storage = storage;
    }

    public Task<Result<MediaAssetDto>> UploadImageAsync(Stream content, string fileName, string contentType,
        string? folder, string? ownerType, Guid? ownerId, CancellationToken ct) =>
        UploadImageCoreAsync(content, fileName, contentType, TenantFolder(folder ?? "images"), ownerType, ownerId,
            businessId: null, ct);

    /// <summary>
    /// Platform assets have no owner id and are filed under Tenant 0.
    /// </summary>
    public Task<Result<MediaAssetDto>> UploadPlatformImageAsync(Stream content, string fileName, string contentType,
        string? folder, CancellationToken ct) =>
        UploadImageCoreAsync(content, fileName, contentType, PlatformFolder(folder ?? "images"), PlatformOwnerType,
            ownerId: null, businessId: TenantIds.Platform, ct);

    /// <summary>
    /// The user id is both the owner id and the storage folder, so a user's keys and rows match.
    /// </summary>
    public Task<Result<MediaAssetDto>> UploadUserImageAsync(Stream content, string fileName, string contentType,
        Guid userId, CancellationToken ct) =>
        UploadImageCoreAsync(content, fileName, contentType, UserFolder(userId), UserOwnerType, userId,
            businessId: TenantIds.Platform, ct);

    /// <summary>Dùng chung: resize + tạo variant, lưu một dòng media_assets (businessId có thì gán — asset nền tảng = Tenant 0).</summary>
    private async Task<Result<MediaAssetDto>> UploadImageCoreAsync(Stream content, string fileName, string contentType,
        string folder, string? ownerType, Guid? ownerId, Guid? businessId, CancellationToken ct)
    {
        // This check runs before anything reaches storage and ignores case, so "IMAGE/PNG" passes
        // and non-images are never written.
        if (!contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return Error.Validation("The uploaded file is not an image.");

        StoredImage stored;
        try
        {
            stored = await _storage.UploadImageAsync(folder, fileName, content, ct);
        }
        catch (InvalidOperationException ex)
        {
            return Error.Validation(ex.Message);
        }

        var variants = stored.Variants
            .Select(v => new MediaVariantDto(v.Variant, v.Url, v.Width, v.Height, v.Size)).ToList();

        var asset = new MediaAsset
        {
            StorageKey = stored.KeyPrefix,
            Url = stored.Original.Url,
            FileName = Trim(fileName),
            ContentType = stored.ContentType,
            SizeBytes = stored.TotalSize,
            Kind = MediaKind.Image,
            Width = stored.Original.Width,
            Height = stored.Original.Height,
            VariantsJson = JsonSerializer.Serialize(variants),
            OwnerType = ownerType,
            OwnerId = ownerId
        };
        // Only the platform and user uploads pass a business id. Tenant uploads leave BusinessId
        // as the entity sets it.
        if (businessId is { } tenantId) asset.BusinessId = tenantId;
        _db.MediaAssets.Add(asset);
        // The row is saved only after storage succeeded. A failed save here leaves the uploaded
        // objects in storage without a record.
        await _db.SaveChangesAsync(ct);
        return Result.Success(Map(asset));
    }

    public async Task<Result<MediaAssetDto>> UploadFileAsync(Stream content, string fileName, string contentType,
        string? folder, string? ownerType, Guid? ownerId, CancellationToken ct)
    {
        StoredObject stored;
        try
        {
            // Files default to a "files" folder under the tenant prefix, and images default to
            // "images".
            stored = await _storage.UploadFileAsync(TenantFolder(folder ?? "files"), fileName, content, contentType, ct);
        }
        catch (InvalidOperationException ex)
        {
            return Error.Validation(ex.Message);
        }

        var asset = new MediaAsset
        {
            StorageKey = stored.Key,
            Url = stored.Url,
            FileName = Trim(fileName),
            ContentType = stored.ContentType,
            SizeBytes = stored.Size,
            Kind = ClassifyKind(contentType),
            OwnerType = ownerType,
            OwnerId = ownerId
        };
        _db.MediaAssets.Add(asset);
        await _db.SaveChangesAsync(ct);
        return Result.Success(Map(asset));
    }

    public async Task<PagedResult<MediaAssetDto>> ListAsync(string? ownerType, int page, int pageSize, CancellationToken ct)
    {
        page = Math.Max(1, page);
        // Out-of-range input is corrected rather than rejected. Page 0 becomes 1, and a page size
        // of 0 becomes 1 while 500 becomes 60. With page 3 and size 20, the query skips 40 rows.
        pageSize = Math.Clamp(pageSize, 1, 60);

        var q = _db.MediaAssets.AsNoTracking();
        // A null, empty or whitespace owner type means no filter, and every asset is listed.
        if (!string.IsNullOrWhiteSpace(ownerType)) q = q.Where(x => x.OwnerType == ownerType);

        // The count runs on the filtered query before paging, so the total covers every matching
        // row, not just this page.
        var total = await q.CountAsync(ct);
        // A fixed ordering keeps Skip/Take deterministic, so the same page number returns the same
        // rows between calls.
        var rows = await q.OrderByDescending(x => x.Id).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        return new PagedResult<MediaAssetDto>(rows.Select(Map).ToList(), total, page, pageSize);
    }

    public async Task<Result<MediaAssetDto>> GetAsync(Guid id, CancellationToken ct)
    {
        var asset = await _db.MediaAssets.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        return asset is null ? Error.NotFound("Media asset not found.") : Result.Success(Map(asset));
    }

    public async Task<Result> DeleteAsync(Guid id, CancellationToken ct)
    {
        var asset = await _db.MediaAssets.FirstOrDefaultAsync(x => x.Id == id, ct);
        if (asset is null) return Result.Failure(Error.NotFound("Media asset not found."));

        // Images live under a folder prefix (the key is "{prefix}/original.webp"); other files
        // are stored by exact key. Deleting a folder key through the S3 API (used when the
        // storage root is a bucket URL) would just hide a zero-byte object and leave the
        // original behind — so sweep the whole prefix for images and the single key for files.
        IEnumerable<string> keysToDelete = asset.Kind == MediaKind.Image
            ? ImageVariants.All.Select(v => $"{asset.StorageKey}/{v.Item1}.webp")
            : new[] { asset.StorageKey };
        // Storage objects are deleted before the row is removed. If this call throws, the row
        // stays and the delete can be retried. If the save below fails, the objects are already
        // gone while the row remains.
        await _storage.DeleteAsync(keysToDelete, ct);

        _db.MediaAssets.Remove(asset);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    /// <summary>
    /// Storage key prefix scoped by the current business. This is what isolates tenants on the
    /// shared storage (S3/Railway volume/local disk), on top of the row-level filter on
    /// media_assets — without it every business wrote into the same "images/<date>" key space and
    /// could (in principle) reference each other's objects.
    /// </summary>
    private string TenantFolder(string folder) => $"{_db.CurrentBusinessId:n}/{Clean(folder)}";

    /// <summary>Prefix for platform-level assets — Tenant 0, not any business.</summary>
    private static string PlatformFolder(string folder) => $"platform/{Clean(folder)}";

    /// <summary>
    /// Prefix for a user's own uploads (avatars, …) — keyed by the Identity user id so asset
    /// keys line up with the owner_id on media_assets (Tenant 0).
    /// </summary>
    private static string UserFolder(Guid userId) => $"users/{userId:n}";

    /// <summary>
    /// Only leading and trailing slashes and spaces are stripped, and inner segments stay. "
    /// /logos/a/ " becomes "logos/a".
    /// </summary>
    private static string Clean(string folder) => folder.Trim('/', ' ');

    /// <summary>
    /// VariantsJson is null for non-image uploads, so their DTO carries null variants rather than
    /// an empty list.
    /// </summary>
    private static MediaAssetDto Map(MediaAsset a) => new(
        a.Id, a.Url, a.FileName, a.ContentType, a.SizeBytes, a.Kind, a.Width, a.Height,
        a.VariantsJson is null ? null : JsonSerializer.Deserialize<List<MediaVariantDto>>(a.VariantsJson));

    /// <summary>Map a content type onto a coarse asset kind — the client organizes the
    /// registry with this rather than guessing from the file name.</summary>
    private static MediaKind ClassifyKind(string contentType)
    {
        if (contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return MediaKind.Image;
        // The PDF match is exact and case-sensitive, unlike the prefix checks that follow.
        if (contentType == "application/pdf" ||
            contentType.StartsWith("application/vnd", StringComparison.OrdinalIgnoreCase) ||
            contentType.StartsWith("application/msword", StringComparison.OrdinalIgnoreCase) ||
            contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase))
            return MediaKind.Document;
        // Audio, video, archives and anything unrecognised all fall into Other.
        return MediaKind.Other;
    }

    /// <summary>
    /// A null or blank name is stored as "upload" so the record always has a file name.
    /// </summary>
    private static string Trim(string fileName) =>
        string.IsNullOrWhiteSpace(fileName) ? "upload" : fileName.Trim();
}
