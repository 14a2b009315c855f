namespace BusinessPlatform.Storage;

/// <summary>
/// A logical uploaded image: the shared <see cref="KeyPrefix"/> plus every stored variant
/// listed in <see cref="Variants"/>.
/// </summary>
public sealed record StoredImage(
    string KeyPrefix,
    string ContentType,
    long TotalSize,
    IReadOnlyList<StoredImageVariant> Variants)
{
    /// <summary>The uncompressed copy.</summary>
    public StoredImageVariant Original => Variants.First(v => v.Variant == "original");
}
