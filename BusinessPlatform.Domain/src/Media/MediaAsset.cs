using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Domain.Media;

/// <summary>A stored file (image/attachment) with the public URL callers embed directly.</summary>
public class MediaAsset : TenantSoftDeleteEntity
{
    /// <summary>
    /// Key of the file in storage; Url is the public address callers embed.
    /// </summary>
    public string StorageKey { get; set; }
    /// <summary>
    /// Public URL embedded as it stands.
    /// </summary>
    public string Url { get; set; }
    /// <summary>
    /// File name as uploaded.
    /// </summary>
    public string FileName { get; set; }
    /// <summary>
    /// MIME type, when known.
    /// </summary>
    public string? ContentType { get; set; }
    /// <summary>
    /// Size of the file in bytes.
    /// </summary>
    public long SizeBytes { get; set; }
    /// <summary>
    /// Whether the file is an image or another attachment.
    /// </summary>
    public MediaKind Kind { get; set; }
    /// <summary>
    /// Pixel width; null for files that aren't images.
    /// </summary>
    public int? Width { get; set; }
    /// <summary>
    /// Pixel height; null for files that aren't images.
    /// </summary>
    public int? Height { get; set; }
    /// <summary>JSON map of width→public URL for responsive images; null for non-images.</summary>
    public string? VariantsJson { get; set; }
    /// <summary>Optional owner link so an asset can be replaced when re-uploaded (e.g. the company logo).</summary>
    public string? OwnerType { get; set; }
    /// <summary>
    /// Together with OwnerType, finds the existing asset to replace when the same owner uploads
    /// again.
    /// </summary>
    public Guid? OwnerId { get; set; }
}
