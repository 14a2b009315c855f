/*
 * Registers Redis as the Aegis cache and puts the in-process wrapper in front of it. The
 * connection string comes from the argument, then from the configured cache options, and startup
 * fails if neither is set. Every existing IAegisCache registration is removed first, so the
 * wrapper is the only IAegisCache that resolves. The Redis cache itself is registered under its
 * own concrete type, so the wrapper can resolve it as its inner layer without resolving itself.
 */
using Aegis.Security.AspNetCore.Bootstrap;
using Aegis.Security.Core.Abstractions;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace Aegis.Security.Cache.Redis;

public static class AegisRedisExtensions
{
    public static AegisBuilder UseRedis(this AegisBuilder builder, string? connectionString = null)
    {
        var cs = connectionString
                 ?? builder.Options.Cache.ConnectionString
                 ?? throw new InvalidOperationException("No Redis connection string configured.");
        var config = ConfigurationOptions.Parse(cs);
        config.AbortOnConnectFail = false;   // never brick startup on a cache hiccup

        // Remove the default IAegisCache and register Redis behind the in-process L1.
        for (int i = builder.Services.Count - 1; i >= 0; i--)
            if (builder.Services[i].ServiceType == typeof(IAegisCache)) builder.Services.RemoveAt(i);
        // The factory runs on first resolve, not during registration. With AbortOnConnectFail off,
        // it returns a multiplexer that keeps retrying in the background even if Redis is down.
        builder.Services.AddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(config));
        builder.Services.AddSingleton<RedisAegisCache>();
        builder.Services.AddSingleton<IAegisCache>(sp => new L1FrontedAegisCache(
            sp.GetRequiredService<RedisAegisCache>(),
            sp.GetRequiredService<IMemoryCache>()));
        return builder;
    }
}
