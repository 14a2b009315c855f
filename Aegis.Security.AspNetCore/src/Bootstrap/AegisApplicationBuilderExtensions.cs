/*
 * Registers the Aegis middleware in a fixed order around the framework's authentication and
 * authorization steps, and returns the builder for chaining.
 */
using Aegis.Security.AspNetCore.Middleware;
using Aegis.Security.Core;
using Microsoft.AspNetCore.Builder;

namespace Aegis.Security.AspNetCore.Bootstrap;

public static class AegisApplicationBuilderExtensions
{
    public static IApplicationBuilder UseAegisSecurity(this IApplicationBuilder app)
    {
        app.UseMiddleware<AegisSecurityHeadersMiddleware>();
        app.UseMiddleware<AegisRateLimitMiddleware>();
        // Requests pass through middleware in registration order, so everything added after this
        // line runs with the user that authentication has set.
        app.UseAuthentication();
        app.UseMiddleware<AegisSessionRevocationMiddleware>();
        app.UseMiddleware<AegisSecurityStampValidationMiddleware>();
        app.UseAuthorization();
        app.UseMiddleware<AegisRouteAuthorizationMiddleware>();
        app.UseMiddleware<AegisAuditMiddleware>();
        return app;
    }
}
