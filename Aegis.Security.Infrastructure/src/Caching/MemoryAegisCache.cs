using System.Collections.Concurrent;
using Aegis.Security.Core.Abstractions;
using Microsoft.Extensions.Caching.Memory;

namespace Aegis.Security.Infrastructure.Caching;

/// <summary>
/// In-process IAegisCache over IMemoryCache, the default until UseRedis replaces it. Keys are
/// tracked so RemoveByPrefixAsync can find them; entries without a ttl live 30 minutes. Counters use
/// the interface's default IncrementAsync.
/// </summary>
public sealed class MemoryAegisCache : IAegisCache
{
    private readonly IMemoryCache _cache;
    private readonly ConcurrentDictionary<string, byte> _keys = new(StringComparer.Ordinal);

    public MemoryAegisCache(IMemoryCache cache) => _cache = cache;

    public Task<T?> GetAsync<T>(string key, CancellationToken ct = default)
    {
        if (_cache.TryGetValue(key, out object? value) && value is T hit) return Task.FromResult<T?>(hit);
        _keys.TryRemove(key, out _);
        return Task.FromResult<T?>(default);
    }

    public Task SetAsync<T>(string key, T value, TimeSpan? ttl = null, CancellationToken ct = default)
    {
        _cache.Set(key, value, ttl ?? TimeSpan.FromMinutes(30));
        _keys[key] = 0;
        return Task.CompletedTask;
    }

    public Task RemoveAsync(string key, CancellationToken ct = default)
    {
        _cache.Remove(key);
        _keys.TryRemove(key, out _);
        return Task.CompletedTask;
    }

    public Task RemoveByPrefixAsync(string prefix, CancellationToken ct = default)
    {
        foreach (var key in _keys.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)))
            RemoveAsync(key, ct);
        return Task.CompletedTask;
    }
}
