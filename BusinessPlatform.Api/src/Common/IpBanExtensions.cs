using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Turns banned clients away with a 403. An inline delegate rather than a
/// class, because the whole thing is one check against the in-memory
/// <see cref="IpBanList"/> snapshot.
///
/// Raw 403 JSON in the "type/title/status/detail" problem shape.
/// </summary>
public static class IpBanExtensions
{
    /// <summary>Named error type so an operator log can tell a ban from other blocks.</summary>
    public const string ProblemType = "https://cytanex.example/problems/ip-banned";

    /// <summary>
    /// Built once at startup; every 403 writes the same bytes.
    /// </summary>
    private static readonly byte[] Body = System.Text.Encoding.UTF8.GetBytes(
        "{\"type\":\"" + ProblemType + "\",\"title\":\"Access blocked\",\"status\":403,"
        + "\"detail\":\"Access from your network has been blocked. Contact Cytanex support if you think this is a mistake.\"}");

    public static IApplicationBuilder UseIpBans(this IApplicationBuilder app)
    {
        // Resolved once from the root provider, so IpBanList must be registered as a singleton to
        // keep its snapshot across requests.
        var bans = app.ApplicationServices.GetRequiredService<IpBanList>();

        return app.Use(async (ctx, next) =>
        {
            // Health checks are never blocked by a ban.
            var health = ctx.Request.Path.StartsWithSegments("/health");

            // The ban check runs before the health exemption is applied, so health requests still
            // count toward triggering a stale reload.
            if (bans.IsBanned(ctx.Connection.RemoteIpAddress) && !health)
            {
                ctx.Response.StatusCode = StatusCodes.Status403Forbidden;
                ctx.Response.ContentType = "application/problem+json";
                await ctx.Response.Body.WriteAsync(Body);
                return;
            }

            // Only unbanned traffic, or health checks, reach the rest of the pipeline.
            await next(ctx);
        });
    }
}
