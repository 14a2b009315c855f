using System.Collections.Concurrent;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Records where an authenticated user is active. <c>user_last_active</c> gets the latest
/// channel, IP, location and device, keyed by user and written at most once every five
/// minutes. <c>client_activity_days</c> gets one row per user × day × channel. The table is
/// day-bucketed, so MAU and retention are a COUNT(DISTINCT), not a 365-day scan.
/// </summary>
public static class ClientActivity
{
    /// <summary>
    /// This is the organisation day that Seen and Stamped belong to. It starts at
    /// default(DateOnly), so the first recorded request always triggers a reset.
    /// </summary>
    private static DateOnly _seenDay;

    /// <summary>Maps the <c>X-Client</c> header to a channel: <c>cytanex-mobile</c> is mobile,
    /// <c>cytanex-desktop</c> is desktop, and anything else is web.</summary>
    public static ClientChannel ChannelOf(HttpContext ctx)
    {
        // A request marked as a desktop replay counts as the desktop channel, whatever
        // its header says.
        if (ctx.Items.ContainsKey("cytanex.desktop-replay"))
        {
            return ClientChannel.Desktop;
        }

        var client = ctx.Request.Headers["X-Client"].ToString();
        if (client.StartsWith("cytanex-mobile", StringComparison.OrdinalIgnoreCase))
        {
            return ClientChannel.Mobile;
        }

        if (client.StartsWith("cytanex-desktop", StringComparison.OrdinalIgnoreCase))
        {
            return ClientChannel.Desktop;
        }

        return ClientChannel.Web;
    }

    /// <summary>Registered after UseAuthentication, because the user must be known. A small
    /// in-process dedup means a user polling every few seconds writes once a day per channel.</summary>
    public static IApplicationBuilder UseClientActivity(this IApplicationBuilder app)
    {
        var scopes = app.ApplicationServices.GetRequiredService<IServiceScopeFactory>();
        return app.Use(async (ctx, next) =>
        {
            // The details are read after the pipeline has run, because the user and the final
            // status code are only known once the endpoint has finished.
            await next();
            var user = ctx.RequestServices.GetService<ICurrentUser>();
            if (user is null || !user.IsAuthenticated || user.UserId == Guid.Empty)
            {
                return;
            }

            // 401/403 are attempts, not use. Any other status is a request that did something.
            var status = ctx.Response.StatusCode;
            if (status is StatusCodes.Status401Unauthorized or StatusCodes.Status403Forbidden)
            {
                return;
            }

            // The request's details are captured now, while the context is live, and
            // recorded once the response has completed.
            var userId = user.UserId;
            var channel = ChannelOf(ctx);
            var seenFrom = SeenFrom.Of(ctx);
            // RecordAsync receives only copied values and its own scope factory, because the
            // request's services and context may be gone by the time OnCompleted fires.
            ctx.Response.OnCompleted(() => RecordAsync(scopes, userId, channel, seenFrom));
        });
    }

    /// <summary>The place fields are clipped to the storage's column sizes: the headers
    /// can be spoofed, and nothing here earns an unbounded column.</summary>
    public sealed record SeenFrom(string? Ip, string? Country, string? City, string? Device)
    {
        public static SeenFrom Of(HttpContext ctx)
        {
            var geo = ClientGeo.Of(ctx);
            var remote = ctx.Connection.RemoteIpAddress;
            // IPv4 clients on a dual-stack socket show up as ::ffff:a.b.c.d, so they are mapped
            // back to plain IPv4 to fit and match the stored form.
            if (remote is not null && remote.IsIPv4MappedToIPv6)
            {
                remote = remote.MapToIPv4();
            }

            // The wire already carries which app, which build and what hardware is in use.
            var client = Clip(ctx.Request.Headers["X-Client"].ToString(), 60);
            var app = Clip(ctx.Request.Headers["X-App-Version"].ToString(), 20);
            var device = Clip(ctx.Request.Headers["X-Device-Name"].ToString(), 60);
            // Produces "client app · device", or just whichever parts are present, for example
            // "cytanex-mobile 3.2 · Pixel 8". The version is only shown together with a client.
            var devicePart = string.Join(" · ",
                new[] { client is null ? null : app is null ? client : $"{client} {app}", device }
                    .Where(x => !string.IsNullOrWhiteSpace(x)));

            return new SeenFrom(
                Clip(remote?.ToString(), 64),
                Clip(geo?.Country, 8),
                Clip(geo?.City, 80),
                devicePart.Length == 0 ? null : Clip(devicePart, 160));
        }

        private static string? Clip(string? v, int max)
        {
            v = v?.Trim();
            if (string.IsNullOrEmpty(v))
            {
                return null;
            }
            // Control characters are removed after the trim, so the length check counts only
            // characters that will actually be stored.
            v = new string(v.Where(c => !char.IsControl(c)).ToArray());
            return v.Length <= max ? v : v[..max];
        }
    }

    private static async Task RecordAsync(IServiceScopeFactory scopes, Guid userId, ClientChannel channel, SeenFrom seenFrom)
    {
        (Guid User, ClientChannel Channel)? claimed = null;
        // The scope is created outside the try block so the catch can still use it to get a
        // logger.
        await using var scope = scopes.CreateAsyncScope();
        try
        {
            var now = DateTimeOffset.UtcNow;

            // The day is the organisation's (UTC+6). A new day resets the in-process dedup.
            var js = now.ToOffset(TimeSpan.FromHours(6));
            // Example: 20:00 UTC on the 1st is 02:00 on the 2nd at UTC+6, so the activity counts
            // for the 2nd.
            var day = DateOnly.FromDateTime(js.DateTime);
            // The lock makes sure only one request clears the sets on a day change. A request that
            // is already past this point can still add an entry from the previous day.
            lock (DayLock)
            {
                if (day != _seenDay)
                {
                    Seen.Clear();
                    Stamped.Clear();
                    _seenDay = day;
                }
            }

            var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
            // The last-active stamp runs before the daily dedup check, so a user already seen
            // today still gets their location refreshed every five minutes.
            await StampAsync(scope.ServiceProvider, db, userId, channel, seenFrom);

            // One write per user × channel per day is enough to mark a user as present
            // on that channel that day.
            if (Seen.TryAdd((userId, channel), 0))
            {
                claimed = (userId, channel);
                await db.Database.ExecuteSqlInterpolatedAsync($"""
                    INSERT INTO client_activity_days ("Id", "Day", "UserId", "Channel")
                    VALUES ({Guid.CreateVersion7()}, {day}, {userId}, {(short)channel})
                    ON CONFLICT ("Day", "UserId", "Channel") DO NOTHING
                    """);
            }
        }
        catch (Exception ex)
        {
            // The response is already out. This is bookkeeping, and a failed insert must
            // not surface. The day's claim is released so a later request retries it.
            if (claimed is { } key)
            {
                // Only a claim made by this same call is released, so a failure in StampAsync
                // never removes another request's claim.
                Seen.TryRemove(key, out _);
            }
            var factory = scope.ServiceProvider.GetService<ILoggerFactory>();
            if (factory is null)
            {
                return;
            }
            factory.CreateLogger("ClientActivity").LogDebug(ex, "Client activity not recorded");
        }
    }

    private static readonly ConcurrentDictionary<(Guid User, ClientChannel Channel), byte> Seen = new();
    private static readonly ConcurrentDictionary<Guid, DateTimeOffset> Stamped = new();
    private static readonly TimeSpan StampEvery = TimeSpan.FromMinutes(5);

    private static readonly object DayLock = new();
    /// <summary>
    /// Stamps the user's last-active row, at most once every five minutes per user.
    /// The statement is one atomic upsert on the UserId key. The <c>WHERE</c> guard keeps
    /// the stamp monotonic, so an older timestamp never overwrites a newer one.
    /// </summary>
    private static async Task StampAsync(IServiceProvider services, AppDbContext db, Guid userId, ClientChannel channel, SeenFrom from)
    {
        var now = DateTimeOffset.UtcNow;
        // The check and the set are separate steps, so two requests racing at the same moment can
        // both write. The SQL WHERE guard keeps the outcome consistent.
        if (Stamped.TryGetValue(userId, out var last) && now - last < StampEvery)
        {
            return;
        }
        // The time is stamped before the write is attempted, so a failed write is not retried for
        // this user until five minutes have passed.
        Stamped[userId] = now;

        // Single atomic upsert: an INSERT for the user's first request, otherwise an UPDATE
        // guarded by `user_last_active."LastActiveAtUtc" < EXCLUDED."LastActiveAtUtc"`, so
        // a delayed write can't stamp an older timestamp on top of a newer one. Without a
        // new IP, the previous IP and its location are kept.
        try
        {
            await db.Database.ExecuteSqlInterpolatedAsync($"""
                INSERT INTO user_last_active ("UserId", "LastActiveAtUtc", "Channel", "LastIp", "LastCountry", "LastCity", "LastDevice")
                VALUES ({userId}, {now}, {(short)channel}, {from.Ip}, {from.Country}, {from.City}, {from.Device})
                ON CONFLICT ("UserId") DO UPDATE SET "LastActiveAtUtc" = EXCLUDED."LastActiveAtUtc", "Channel" = EXCLUDED."Channel",
                    "LastIp" = COALESCE(EXCLUDED."LastIp", user_last_active."LastIp"),
                    "LastCountry" = CASE WHEN EXCLUDED."LastIp" IS NULL THEN user_last_active."LastCountry" ELSE EXCLUDED."LastCountry" END,
                    "LastCity" = CASE WHEN EXCLUDED."LastIp" IS NULL THEN user_last_active."LastCity" ELSE EXCLUDED."LastCity" END,
                    "LastDevice" = COALESCE(EXCLUDED."LastDevice", user_last_active."LastDevice")
                WHERE user_last_active."LastActiveAtUtc" < EXCLUDED."LastActiveAtUtc"
                """);
        }
        catch (Exception ex)
        {
            // Analytics must never fail the request. A later request stamps again.
            var factory = services.GetService<ILoggerFactory>();
            if (factory is null)
            {
                return;
            }
            factory.CreateLogger("ClientActivity").LogDebug(ex, "Last-active stamp not written");
        }
    }
}
