/*
 * Reads the whole upload into memory, decodes it once, and for each entry of ImageVariants.All
 * encodes a WebP at quality 82. An image is scaled down only when its longest edge exceeds that
 * entry's limit. Results keep the order of ImageVariants.All and carry the bytes and the final
 * pixel size.
 */
using SkiaSharp;

namespace BusinessPlatform.Storage;

/// <summary>Decodes an upload once and encodes every <see cref="ImageVariants"/> size as WebP.</summary>
public sealed class SkiaImageProcessor : IImageProcessor
{
    private const int Quality = 82;

    public async Task<IReadOnlyList<ImageVariantResult>> CreateWebpVariantsAsync(Stream source, CancellationToken ct = default)
    {
        using var buffer = new MemoryStream();
        await source.CopyToAsync(buffer, ct);
        using var data = SKData.CreateCopy(buffer.ToArray());
        using var codec = SKCodec.Create(data);
        // An unrecognised format (null codec) and a failed decode both end in this one exception.
        using var decoded = (codec is null ? null : SKBitmap.Decode(codec))
            ?? throw new InvalidOperationException("The uploaded file is not a readable image.");

        var results = new List<ImageVariantResult>(ImageVariants.All.Count);
        foreach (var (name, maxEdge) in ImageVariants.All)
        {
            ct.ThrowIfCancellationRequested();
            var longest = Math.Max(decoded.Width, decoded.Height);
            // Scaled down to fit maxEdge, never up: a 500 px image stays 500 px in "large".
            var scale = maxEdge <= 0 || longest <= maxEdge ? 1d : (double)maxEdge / longest;
            // E.g. 4000×3000 for "large" (1280): scale 0.32 gives 1280×960. Max(1, …) keeps a very
            // thin image at least 1 px on each side.
            using var resized = scale < 1
                ? decoded.Resize(new SKImageInfo(
                        Math.Max(1, (int)Math.Round(decoded.Width * scale)),
                        Math.Max(1, (int)Math.Round(decoded.Height * scale))),
                    new SKSamplingOptions(SKCubicResampler.Mitchell))
                : null;
            // An unscaled size encodes the decoded bitmap itself, which is disposed only when the
            // method ends.
            var bitmap = resized ?? decoded;
            using var image = SKImage.FromBitmap(bitmap);
            using var webp = image.Encode(SKEncodedImageFormat.Webp, Quality);
            results.Add(new ImageVariantResult(name, webp.ToArray(), bitmap.Width, bitmap.Height));
        }
        return results;
    }
}
