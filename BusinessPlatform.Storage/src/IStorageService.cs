namespace BusinessPlatform.Storage;

/// <summary>
/// Application-facing file storage.
/// </summary>
public interface IStorageService
{
    /// <param name="folder">the folder the file is stored under</param>
    Task<StoredObject> UploadFileAsync(
        string folder, string fileName, Stream content, string contentType, CancellationToken ct = default);

    /// <summary>
    /// Re-encodes an image to its WebP sizes and returns the logical
    /// <see cref="StoredImage"/> (shared key prefix + all variants).
    /// </summary>
    Task<StoredImage> UploadImageAsync(
        string folder, string fileName, Stream content, CancellationToken ct = default);

    /// <param name="keys">storage keys of the objects to delete</param>
    Task DeleteAsync(IEnumerable<string> keys, CancellationToken ct = default);

    /// <summary>
    /// Deletes every object under <paramref name="prefix"/>.
    /// Returns the number of objects removed.
    /// </summary>
    Task<int> DeleteByPrefixAsync(string prefix, CancellationToken ct = default);
}
