namespace BusinessPlatform.Storage;

/// <summary>
/// Files are stored as sent under <c>{folder}/{id}{ext}</c>; images are re-encoded to every
/// WebP size under the shared prefix <c>{folder}/{id}</c>.
/// </summary>
public sealed class StorageService(IObjectStorage objects, IImageProcessor images) : IStorageService
{
    public async Task<StoredObject> UploadFileAsync(
        string folder, string fileName, Stream content, string contentType, CancellationToken ct = default)
    {
        var key = $"{NewPrefix(folder)}{Extension(fileName)}";
        // A stream that can't seek is buffered first: its size must be known before it goes out.
        var body = content;
        if (!content.CanSeek)
        {
            body = new MemoryStream();
            await content.CopyToAsync(body, ct);
            body.Position = 0;
        }
        var size = body.Length - body.Position;
        await objects.PutAsync(key, body, contentType, ct);
        return new StoredObject(key, objects.PublicUrl(key), contentType, size);
    }

    public async Task<StoredImage> UploadImageAsync(
        string folder, string fileName, Stream content, CancellationToken ct = default)
    {
        var encoded = await images.CreateWebpVariantsAsync(content, ct);
        var prefix = NewPrefix(folder);
        var stored = new List<StoredImageVariant>(encoded.Count);
        foreach (var variant in encoded)
        {
            var key = $"{prefix}/{variant.Variant}.webp";
            using var body = new MemoryStream(variant.Bytes, writable: false);
            await objects.PutAsync(key, body, "image/webp", ct);
            stored.Add(new StoredImageVariant(variant.Variant, key, objects.PublicUrl(key),
                variant.Width, variant.Height, variant.Bytes.LongLength));
        }
        return new StoredImage(prefix, "image/webp", stored.Sum(v => v.Size), stored);
    }

    public Task DeleteAsync(IEnumerable<string> keys, CancellationToken ct = default) =>
        objects.DeleteAsync(keys, ct);

    public Task<int> DeleteByPrefixAsync(string prefix, CancellationToken ct = default) =>
        objects.DeleteByPrefixAsync(prefix, ct);

    private static string NewPrefix(string folder) => $"{folder.Trim().Trim('/')}/{Guid.CreateVersion7():N}";

    /// <summary>The file name's extension, lower-cased, kept only when it is short and plain
    /// (".pdf", ".jpeg"); anything else is dropped.</summary>
    private static string Extension(string fileName)
    {
        var ext = Path.GetExtension(fileName).ToLowerInvariant();
        return ext.Length is > 1 and <= 8 && ext[1..].All(char.IsAsciiLetterOrDigit) ? ext : "";
    }
}
