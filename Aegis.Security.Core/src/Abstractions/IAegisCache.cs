namespace Aegis.Security.Core.Abstractions;

/// <summary>
/// Distributed cache abstraction.
/// </summary>
public interface IAegisCache
{
    Task<T?> GetAsync<T>(string key, CancellationToken ct = default);

    Task SetAsync<T>(string key, T value, TimeSpan? ttl = null, CancellationToken ct = default);

    Task RemoveAsync(string key, CancellationToken ct = default);

    Task RemoveByPrefixAsync(string prefix, CancellationToken ct = default);

    /// <summary>
    /// Increments the counter at <paramref name="key"/>, (re)starting its TTL window, and returns the
    /// new value. The sliding-window limiter's per-request primitive — an implementation may override
    /// it with an atomic operation instead of the default GET→SET.
    /// </summary>
    async Task<long> IncrementAsync(string key, TimeSpan ttl, CancellationToken ct = default)
    {
        // A missing key returns default, 0, so the first call yields 1.
        var current = await this.GetAsync<long>(key, ct);
        var next = current + 1L;
        // GET then SET is not atomic: two concurrent callers can read the same value and lose an
        // increment.
        await this.SetAsync(key, next, ttl, ct);
        return next;
    }
}
