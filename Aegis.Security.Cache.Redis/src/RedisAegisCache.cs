/*
 * Stores Aegis cache entries in Redis as JSON strings, with every key prefixed by a configured
 * instance name. Each operation catches all non-cancellation failures, logs a warning and
 * degrades: reads become misses, writes and deletes are dropped, and counters report 0.
 * Cancellation still propagates to the caller.
 */
using System.Text.Json;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Options;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace Aegis.Security.Cache.Redis;

public sealed class RedisAegisCache : IAegisCache
{
    private readonly IConnectionMultiplexer _redis;
    private readonly ILogger<RedisAegisCache> _log;
    private readonly string _prefix;
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public RedisAegisCache(IConnectionMultiplexer redis, IOptions<AegisOptions> opts, ILogger<RedisAegisCache> log)
    {
        // Falls back to "aegis:" when no instance name is configured, so key "policies" is stored
        // as "aegis:policies".
        _redis = redis; _log = log; _prefix = opts.Value.Cache.InstanceName ?? "aegis:";
    }

    public async Task<T?> GetAsync<T>(string key, CancellationToken ct = default)
    {
        try
        {
            var val = await _redis.GetDatabase().StringGetAsync(_prefix + key);
            // A missing key returns default(T), the same as a failed read, so callers cannot tell
            // a miss from an outage.
            return val.HasValue ? JsonSerializer.Deserialize<T>((string)val!, Json) : default;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Aegis Redis GET failed for {Key}; treating as a miss.", key);
            return default;
        }
    }

    public async Task SetAsync<T>(string key, T value, TimeSpan? ttl = null, CancellationToken ct = default)
    {
        try
        {
            // Entries written without an explicit ttl expire after 30 minutes.
            await _redis.GetDatabase().StringSetAsync(
                _prefix + key, JsonSerializer.Serialize(value, Json), ttl ?? TimeSpan.FromMinutes(30));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Aegis Redis SET failed for {Key}; serving uncached.", key);
        }
    }

    public async Task RemoveAsync(string key, CancellationToken ct = default)
    {
        try { await _redis.GetDatabase().KeyDeleteAsync(_prefix + key); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Aegis Redis REMOVE failed for {Key}.", key);
        }
    }

    public async Task<long> IncrementAsync(string key, TimeSpan ttl, CancellationToken ct = default)
    {
        try
        {
            var db = _redis.GetDatabase();
            var k = _prefix + key;
            var value = await db.StringIncrementAsync(k);
            // The expiry is set only when the counter is created, so the window is fixed from the
            // first hit rather than sliding. For example, three calls inside one ttl return 1, 2,
            // 3, and the key then expires.
            if (value == 1) await db.KeyExpireAsync(k, ttl);
            return value;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Aegis Redis INCR failed for {Key}; failing open.", key);
            // Returning 0 keeps any count-against-limit check below its limit while Redis is
            // unavailable.
            return 0;
        }
    }

    public async Task RemoveByPrefixAsync(string prefix, CancellationToken ct = default)
    {
        try
        {
            var keyPrefix = _prefix + prefix;
            foreach (var endPoint in _redis.GetEndPoints())
            {
                var server = _redis.GetServer(endPoint);
                // Skips disconnected nodes and replicas; keys are enumerated and deleted only on
                // connected primaries.
                if (!server.IsConnected || server.IsReplica) continue;
                var db = _redis.GetDatabase();
                await foreach (var key in server.KeysAsync(pattern: keyPrefix + "*", pageSize: 200).WithCancellation(ct))
                    await db.KeyDeleteAsync(key);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Aegis Redis REMOVE-by-prefix failed for {Prefix}.", prefix);
        }
    }
}
