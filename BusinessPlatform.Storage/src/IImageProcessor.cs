namespace BusinessPlatform.Storage;

/// <summary>
/// Produces WebP-compressed variants of an uploaded image.
/// </summary>
public interface IImageProcessor
{
    /// <summary>
    /// Returns one <see cref="ImageVariantResult"/> per WebP variant (size name + WebP bytes).
    /// </summary>
    Task<IReadOnlyList<ImageVariantResult>> CreateWebpVariantsAsync(Stream source, CancellationToken ct = default);
}
