using Aegis.Security.AspNetCore.Extensions;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Constants;
using Microsoft.AspNetCore.Http;

namespace Aegis.Security.AspNetCore.Middleware;

/// <summary>
/// Validates the <see cref="AegisClaimTypes.SecurityStamp"/> claim embedded in the
/// user's access token against the current stored value. If the stamp has rotated,
/// existing access tokens for that user are rejected with 401 until the user
/// obtains a token carrying the fresh stamp.
///
/// The stored stamp is cached per user with a 1-hour TTL.
///
/// Runs after <c>UseAuthentication()</c> so <c>HttpContext.User</c> is populated.
/// </summary>
public sealed class AegisSecurityStampValidationMiddleware
{
    private readonly RequestDelegate _next;

    public AegisSecurityStampValidationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext ctx,
        IAegisRepo repo,
        IAegisCache cache)
    {
        var principal = ctx.User;
        if (principal?.Identity?.IsAuthenticated != true)
        {
            await _next(ctx);
            return;
        }

        var userId     = principal.GetUserId();
        var tokenStamp = principal.GetSecurityStamp();
        // Tokens without a user id or stamp pass through unchecked, so stamp rotation cannot
        // revoke them.
        if (userId is null || string.IsNullOrEmpty(tokenStamp))
        {
            // Authenticated but no identity binding — skip rather than rejecting.
            await _next(ctx);
            return;
        }

        // Keyed by user id; on a cache miss the stamp is reloaded from the store.
        var cacheKey = CacheKeys.SecurityStampForUser(userId.Value);
        var cached = await cache.GetAsync<string>(cacheKey, ctx.RequestAborted);
        string? dbStamp;

        // An empty cached value is treated as a miss, so a user whose stored stamp is empty is
        // reloaded from the store on every request.
        if (!string.IsNullOrEmpty(cached))
        {
            dbStamp = cached;
        }
        else
        {
            var user = await repo.GetUserAsync(userId.Value, ctx.RequestAborted);
            if (user is null)
            {
                // User gone — reject.
                ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
                ctx.Response.Headers["WWW-Authenticate"] =
                    "Bearer error=\"invalid_token\", error_description=\"user_not_found\"";
                // No body is written; the WWW-Authenticate error tells the client the token is
                // invalid.
                return;
            }
            dbStamp = user.SecurityStamp;
            // After a stamp rotates, tokens carrying the old stamp stay accepted until this cached
            // entry expires, up to one hour, unless the entry is replaced sooner.
            await cache.SetAsync(cacheKey, dbStamp, TimeSpan.FromHours(1), ctx.RequestAborted);
        }

        // Ordinal comparison: stamps must match byte for byte, case included.
        if (!string.Equals(dbStamp, tokenStamp, StringComparison.Ordinal))
        {
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            ctx.Response.Headers["WWW-Authenticate"] =
                "Bearer error=\"invalid_token\", error_description=\"stamp_changed\"";
            return;
        }

        await _next(ctx);
    }
}
