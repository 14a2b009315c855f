namespace BusinessPlatform.Storage;

/// <summary>
/// Backend contract beneath the application storage service: objects are addressed by string key,
/// and only keys that map to a routable location get a public URL.
/// </summary>
public interface IObjectStorage
{
    /// <summary>
    /// Stores an object. <paramref name="cacheControl"/> overrides the backend's default;
    /// <c>null</c> keeps the configured default.
    /// </summary>
    Task PutAsync(string key, Stream content, string contentType, CancellationToken ct = default, string? cacheControl = null);
    /// <summary>
    /// Removes each listed key; an empty sequence is a valid input.
    /// </summary>
    Task DeleteAsync(IEnumerable<string> keys, CancellationToken ct = default);

    /// <summary>
    /// Deletes every object whose key starts with <paramref name="prefix"/>.
    /// Returns the number of objects removed.
    /// </summary>
    Task<int> DeleteByPrefixAsync(string prefix, CancellationToken ct = default);

    /// <summary>The URL a browser/mobile client loads this object from, or <c>null</c> if unroutable.</summary>
    string? PublicUrl(string key);
}
