using System.Text.Json;
using BusinessPlatform.Application.Abstractions;
using Microsoft.Extensions.Caching.Distributed;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// <see cref="ICacheService"/> over whichever <see cref="IDistributedCache"/> is registered (Redis, or
/// process memory). Values are stored as JSON and expire <c>ttl</c> after they were written.
/// </summary>
public sealed class DistributedCacheService(IDistributedCache cache) : ICacheService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public async Task<T?> GetOrSetAsync<T>(string key, TimeSpan ttl, Func<CancellationToken, Task<T>> factory, CancellationToken ct = default)
    {
        var cached = await cache.GetAsync(key, ct);
        if (cached is not null) return JsonSerializer.Deserialize<T>(cached, Json);

        var value = await factory(ct);
        // A null result is handed back but not stored, so the next read asks the factory again.
        if (value is not null)
            await cache.SetAsync(key, JsonSerializer.SerializeToUtf8Bytes(value, Json),
                new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = ttl }, ct);
        return value;
    }

    public Task RemoveAsync(string key, CancellationToken ct = default) => cache.RemoveAsync(key, ct);
}
