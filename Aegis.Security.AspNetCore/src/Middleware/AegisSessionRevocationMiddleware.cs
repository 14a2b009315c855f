/*
 * Depends on ctx.User having been set by authentication earlier in the pipeline. Requests that are
 * unauthenticated or carry no jti pass straight through, and only a revoked jti stops the chain.
 */
using System.Security.Claims;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.AspNetCore.Extensions;
using Microsoft.AspNetCore.Http;

namespace Aegis.Security.AspNetCore.Middleware;

/// <summary>
/// Short-circuits authenticated requests whose token id (jti) has been revoked
/// in the session revocation store.
/// </summary>
public sealed class AegisSessionRevocationMiddleware
{
    private readonly RequestDelegate _next;

    public AegisSessionRevocationMiddleware(RequestDelegate next) => _next = next;

    /// <summary>
    /// The revocation store is a parameter of InvokeAsync rather than the constructor, so it is
    /// resolved from each request's services instead of once for the middleware's lifetime.
    /// </summary>
    public async Task InvokeAsync(HttpContext ctx, IAegisSessionRevocationStore revocations)
    {
        var principal = ctx.User;
        if (principal?.Identity?.IsAuthenticated != true)
        {
            await _next(ctx);
            return;
        }

        var jti = principal.GetJwtId();
        if (string.IsNullOrEmpty(jti))
        {
            await _next(ctx);
            return;
        }

        if (await revocations.IsRevokedAsync(jti, ctx.RequestAborted))
        {
            ctx.Response.StatusCode = 401;
            ctx.Response.Headers["WWW-Authenticate"] = "Bearer error=\"invalid_token\", error_description=\"session_revoked\"";
            return;
        }

        await _next(ctx);
    }
}
