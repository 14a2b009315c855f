using Microsoft.Extensions.Caching.Memory;

namespace BusinessPlatform.Desktop.Sync;

/// <summary>
/// The hub's single-use request nonces: a replayed request spent once is refused inside the whole
/// five-minute clock window, not until it ages out.
/// </summary>
/// <remarks>
/// A spent nonce is kept for ten minutes, which covers the clock window either side.
/// Check-and-claim is a single step under a lock.
/// </remarks>
public sealed class LanHubNonceCache
{
    /// <summary>How long a spent nonce stays in the cache.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    private IMemoryCache _cache;
    private readonly object _gate = new();

    public LanHubNonceCache(IMemoryCache cache) => _cache = cache;

    /// <summary>
    /// Claims <paramref name="nonce"/> for a (business, device) pair. True the first time only;
    /// the value stored is a simple presence marker.
    /// </summary>
    public bool TryUse(Guid businessId, string deviceId, string nonce)
    {
        // The key joins business, device and nonce, so the same nonce from another device or shop
        // is a separate claim.
        var key = "lanhub:nonce:" + businessId.ToString("D") + ":" + deviceId + ":" + nonce;
        // The lock makes the check and the claim one step, so two concurrent requests with one
        // nonce can't both get true.
        lock (_gate)
        {
            if (_cache.TryGetValue(key, out _)) return false;
            // Ten minutes covers a timestamp up to five minutes ahead plus five minutes of window
            // after it.
            _cache.Set(key, true, Lifetime);
            return true;
        }
    }
}
