/*
 * Counts requests per fixed one-minute window in the shared cache and answers 429 once a subject's
 * count for the current minute exceeds its limit. Paths under the configured prefix that start
 * with one of the strict auth paths are counted per client IP against the login limit. All other
 * requests are counted per hashed Authorization header, or per IP when that header is empty. Each
 * minute gets its own cache key, so counts start fresh when the minute number changes.
 */
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Constants;
using Aegis.Security.Core.Options;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;

namespace Aegis.Security.AspNetCore.Middleware;

/// <summary>
/// Cache-backed fixed-window (per minute) rate limit. Two buckets:
/// <list type="bullet">
///   <item><b>General</b> — <see cref="RateLimitOptions.RequestsPerMinute"/>
///         per IP (no Authorization header) or per Authorization header.</item>
///   <item><b>Login</b> — <see cref="RateLimitOptions.LoginRequestsPerMinute"/>
///         per IP on the strict-auth surface.</item>
/// </list>
/// The cache key comes from <see cref="CacheKeys.RateLimitFor"/>.
/// </summary>
public sealed class AegisRateLimitMiddleware
{
    /// <summary>
    /// Matched as case-insensitive prefixes after the route prefix, so subpaths of these routes
    /// also count against the login limit.
    /// </summary>
    private static readonly string[] StrictAuthPaths =
    [
        "/auth/login",
        "/auth/refresh",
        "/auth/mfa/verify",
        "/auth/password/forgot",
        "/auth/password/reset",
    ];

    private readonly RequestDelegate _next;
    private readonly IAegisCache _cache;
    private readonly RateLimitOptions _opts;
    private readonly string _prefix;

    public AegisRateLimitMiddleware(
        RequestDelegate next,
        IAegisCache cache,
        IOptions<AegisOptions> opts)
    {
        _next   = next;
        _cache  = cache;
        _opts   = opts.Value.RateLimit;
        // The trailing slash is trimmed so the prefix joins each strict path without a double
        // slash, e.g. "/api/" plus "/auth/login" gives "/api/auth/login".
        _prefix = opts.Value.RoutePrefix.TrimEnd('/');
    }

    public async Task InvokeAsync(HttpContext ctx)
    {
        if (!_opts.Enabled)
        {
            await _next(ctx);
            return;
        }

        var path      = ctx.Request.Path.Value ?? string.Empty;
        bool strict   = IsStrictAuthPath(path);
        int  limit    = strict ? _opts.LoginRequestsPerMinute : _opts.RequestsPerMinute;
        string bucket = strict ? "login" : "any";
        string subject = strict ? IpOf(ctx) : SubjectOf(ctx);

        // Integer division buckets seconds since the epoch into minutes, e.g. 120 s and 179 s both
        // give 2, and 180 s gives 3.
        long minute = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 60;
        string key  = CacheKeys.RateLimitFor($"{bucket}:{subject}:{minute}");

        // The two-minute lifetime outlasts the one-minute window the key belongs to. The
        // comparison uses >, so with a limit of 5 a returned count of 6 is the first to be
        // rejected.
        long count = await _cache.IncrementAsync(key, TimeSpan.FromMinutes(2));
        if (count > limit)
        {
            ctx.Response.StatusCode = StatusCodes.Status429TooManyRequests;
            // Always 60 seconds, however much of the current window is left.
            ctx.Response.Headers["Retry-After"] = "60";
            await ctx.Response.WriteAsync("Too many requests.");
            return;
        }

        await _next(ctx);
    }

    private bool IsStrictAuthPath(string path)
    {
        foreach (var s in StrictAuthPaths)
        {
            if (path.StartsWith(_prefix + s, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    private static string IpOf(HttpContext ctx)
        => ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";

    private static string SubjectOf(HttpContext ctx)
    {
        var authz = ctx.Request.Headers.Authorization.ToString();
        if (string.IsNullOrEmpty(authz))
            return "ip:" + IpOf(ctx);

        // Only the first 12 of the 32 hash bytes are kept, giving 24 hex characters, so the raw
        // header never appears in the cache key.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(authz));
        return "tok:" + Convert.ToHexString(bytes.AsSpan(0, 12));
    }
}
