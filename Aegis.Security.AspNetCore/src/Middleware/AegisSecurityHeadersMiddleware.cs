using Microsoft.AspNetCore.Http;

namespace Aegis.Security.AspNetCore.Middleware;

/// <summary>
/// Adds OWASP-recommended browser security headers when the response
/// starts. A Content-Security-Policy already set by the host application
/// is left untouched.
/// </summary>
public sealed class AegisSecurityHeadersMiddleware
{
    private readonly RequestDelegate _next;

    public AegisSecurityHeadersMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public Task InvokeAsync(HttpContext ctx)
    {
        // Headers are set in OnStarting so they apply even when a later component writes the
        // response, and so a CSP added downstream is already visible to the check.
        ctx.Response.OnStarting(() =>
        {
            var headers = ctx.Response.Headers;

            headers["X-Content-Type-Options"] = "nosniff";
            headers["X-Frame-Options"]        = "DENY";
            headers["Referrer-Policy"]        = "strict-origin-when-cross-origin";
            headers["Permissions-Policy"]     = "geolocation=(), microphone=(), camera=()";

            // HSTS is sent only over HTTPS; browsers ignore it on plain HTTP responses.
            if (ctx.Request.IsHttps)
                headers["Strict-Transport-Security"] = "max-age=31536000; includeSubDomains";

            // Only set a CSP if the host hasn't set one.
            if (!headers.ContainsKey("Content-Security-Policy"))
                headers["Content-Security-Policy"] = "default-src 'self'; frame-ancestors 'none'";

            return Task.CompletedTask;
        });

        // The callback is registered before the rest of the pipeline runs, since headers cannot
        // change once the response has started.
        return _next(ctx);
    }
}
