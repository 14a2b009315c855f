namespace BusinessPlatform.Storage;

/// <summary>
/// One stored file: its key, the URL it loads from (null when the key is unroutable), and
/// what was written.
/// </summary>
public sealed record StoredObject(string Key, string? Url, string ContentType, long Size);

/// <summary>One stored WebP size of a <see cref="StoredImage"/>, at <c>{KeyPrefix}/{Variant}.webp</c>.</summary>
public sealed record StoredImageVariant(string Variant, string Key, string? Url, int Width, int Height, long Size);

/// <summary>One WebP encoding made by <see cref="IImageProcessor"/>: size name, bytes and pixel size.</summary>
public sealed record ImageVariantResult(string Variant, byte[] Bytes, int Width, int Height);

/// <summary>The WebP sizes every uploaded image is stored in.</summary>
public static class ImageVariants
{
    /// <summary>Name (the key is <c>{prefix}/{Name}.webp</c>) and the longest edge the image is
    /// scaled down to; 0 keeps the original size. Smaller images are never scaled up.</summary>
    public static readonly IReadOnlyList<(string Name, int MaxEdge)> All =
        [("original", 0), ("large", 1280), ("medium", 640), ("thumb", 240)];
}
