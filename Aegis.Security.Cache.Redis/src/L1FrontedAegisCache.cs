using Aegis.Security.Core.Abstractions;
using Microsoft.Extensions.Caching.Memory;

namespace Aegis.Security.Cache.Redis;

/// <summary>
/// Optional in-process L1 over the shared distributed cache for the small set of
/// HOT, read-mostly caches the policy/route decision paths traverse
/// (<c>routes</c>, <c>route-roles</c>, <c>route-id-map</c>, <c>policies</c>, <c>perm-index</c>).
/// Avoids paying a distributed-cache round-trip on every request for those keys.
///
/// L1 entries live for a short 15s, so the worst case is at most 15s of stale
/// policy state on a replica that did not perform the write or eviction itself.
///
/// Only the five hot keys above are L1-fronted. Every other key passes straight
/// through to the inner distributed cache unchanged.
/// </summary>
public sealed class L1FrontedAegisCache : IAegisCache
{
    private static readonly TimeSpan L1Ttl = TimeSpan.FromSeconds(15);

    private static readonly string[] L1Keys =
    [
        "aegis:routes",
        "aegis:route-roles",
        "aegis:route-id-map",
        "aegis:policies",
        "aegis:perm-index",
    ];

    private readonly IAegisCache _inner;
    private readonly IMemoryCache _l1;

    public L1FrontedAegisCache(IAegisCache inner, IMemoryCache l1)
    {
        _inner = inner;
        _l1 = l1;
    }

    private static bool IsL1Key(string key) => Array.IndexOf(L1Keys, key) >= 0;

    private static string L1KeyOf(string key) => "aegis:l1:" + key;

    public async Task<T?> GetAsync<T>(string key, CancellationToken ct = default)
    {
        if (!IsL1Key(key))
            return await _inner.GetAsync<T>(key, ct);

        // A hit needs the stored object to be a T, so a read of the same key as a different type
        // goes to the inner cache instead of failing the cast.
        if (_l1.TryGetValue(L1KeyOf(key), out object? cached) && cached is T hit)
            return hit;

        // Null results are never put in L1, so a miss is retried against the inner cache on every
        // call rather than pinned for 15s.
        var fromInner = await _inner.GetAsync<T>(key, ct);
        if (fromInner is not null)
            _l1.Set(L1KeyOf(key), fromInner, new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = L1Ttl });
        return fromInner;
    }

    public async Task SetAsync<T>(string key, T value, TimeSpan? ttl = null, CancellationToken ct = default)
    {
        // The inner write comes first so L1 never holds a value newer than the shared store was
        // asked to keep. The L1 copy is set even when the inner write fails, because the inner
        // cache swallows its own errors.
        await _inner.SetAsync(key, value, ttl, ct);
        if (IsL1Key(key))
            _l1.Set(L1KeyOf(key), value, new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = L1Ttl });
    }

    public async Task RemoveAsync(string key, CancellationToken ct = default)
    {
        // The shared entry is dropped before the local one. This keeps a concurrent reader from
        // refilling L1 from the old shared value after the local evict.
        await _inner.RemoveAsync(key, ct);
        if (IsL1Key(key))
            _l1.Remove(L1KeyOf(key));
    }

    public async Task RemoveByPrefixAsync(string prefix, CancellationToken ct = default)
    {
        await _inner.RemoveByPrefixAsync(prefix, ct);
        // Evict any matching L1 hot-key entries by walking the (tiny, fixed-size) hot-key
        // set rather than tracking L1 keys separately — a linear scan of 5 entries is fine.
        foreach (var hotKey in L1Keys)
        {
            // Ordinal match, so prefix "aegis:route" evicts routes, route-roles and route-id-map.
            // An empty prefix evicts all five.
            if (hotKey.StartsWith(prefix, StringComparison.Ordinal))
                _l1.Remove(L1KeyOf(hotKey));
        }
    }

    public Task<long> IncrementAsync(string key, TimeSpan ttl, CancellationToken ct = default)
        // Counters pass through untouched so they stay shared across replicas.
        => _inner.IncrementAsync(key, ttl, ct);
}
