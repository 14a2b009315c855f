namespace BusinessPlatform.Application.Abstractions;

/// <summary>Key-value cache seam. Disposable by definition: every key is
/// recomputable from the database.</summary>
public interface ICacheService
{
    /// <summary>
    /// The factory runs on a miss, and its value is cached for ttl. The result is nullable, so
    /// callers must handle null.
    /// </summary>
    Task<T?> GetOrSetAsync<T>(string key, TimeSpan ttl,
        Func<CancellationToken, Task<T>> factory, CancellationToken ct = default);

    /// <summary>
    /// Use this after a write that changes the data behind a key; the next read rebuilds it from
    /// the database.
    /// </summary>
    Task RemoveAsync(string key, CancellationToken ct = default);
}
