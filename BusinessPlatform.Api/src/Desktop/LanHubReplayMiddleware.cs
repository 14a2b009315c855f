using Aegis.Security.Core.Abstractions;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Desktop.Sync;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Tenancy;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Desktop;

/// <summary>
/// The LAN hub's intake for commands that paired devices replay directly to
/// this machine.
/// </summary>
/// <remarks>
/// <para>
/// A command is accepted only when its device signature checks out, it belongs
/// to the business the device shares, it is a bookkeeping command that does not
/// stay local, and it has not been applied before.
/// </para>
/// <para>
/// The command's <c>actor</c> is cleared, and the request is replayed with the
/// business owner's bearer token instead of any cookie it carried. Every answer
/// to an authenticated device is signed, including the diverged marker.
/// </para>
/// </remarks>
public sealed class LanHubReplayMiddleware
{
    /// <summary>
    /// Compared without regard to case, so a differently cased path still lands here and not in the
    /// normal pipeline.
    /// </summary>
    private static readonly string LanReplayPath = "/api/desktop-sync/lan-replay";

    private readonly RequestDelegate next;

    private readonly ILogger<LanHubReplayMiddleware> log;

    public LanHubReplayMiddleware(RequestDelegate next, ILogger<LanHubReplayMiddleware> log)
    {
        this.next = next;
        this.log = log;
    }

    /// <summary>
    /// 4 MiB, or 4,194,304 bytes, for the whole signed envelope.
    /// </summary>
    private const long MaxEnvelopeBytes = 4L * 1024 * 1024;

    public async Task InvokeAsync(HttpContext context)
    {
        // Only a POST to the replay path is handled here; every other request passes through
        // untouched.
        if (!HttpMethods.IsPost(context.Request.Method)
            || !context.Request.Path.Equals(LanReplayPath, StringComparison.OrdinalIgnoreCase))
        {
            await next(context);
            return;
        }

        var auth = context.RequestServices.GetService<LanHubPeerAuth>();
        if (auth is null)
        {
            // No hub on this machine.
            context.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        // Refusals that need no body are answered before anything is read.
        var forbidden = await auth.PrecheckAsync(
            context.Request, LanDeviceRule.Paired, context.RequestAborted);
        if (forbidden is not null)
        {
            context.Response.StatusCode = forbidden.Status;
            await context.Response.WriteAsJsonAsync(new { code = forbidden.Code, serverTimeUtc = forbidden.ServerTimeUtc });
            return;
        }

        // A declared length over the cap is refused before any byte is read. The loop below still
        // counts bytes, because a chunked body declares no length and a declared length need not
        // match the bytes sent.
        if (context.Request.ContentLength is long declared && declared > MaxEnvelopeBytes)
        {
            context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
            return;
        }

        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await context.Request.Body.ReadAsync(buffer.AsMemory(), context.RequestAborted)) > 0)
        {
            // Checked before the write, so the buffer never holds more than the cap. With
            // 4,190,000 bytes held, a read of 81,920 more answers 413.
            if (ms.Length + read > MaxEnvelopeBytes)
            {
                context.Response.StatusCode = StatusCodes.Status413PayloadTooLarge;
                return;
            }

            ms.Write(buffer, 0, read);
        }

        var body = ms.ToArray();

        var (peer, refusal) = await auth.AuthenticateAsync(
            context.Request, body, LanDeviceRule.Paired, context.RequestAborted);
        if (peer is null)
        {
            // A refusal that names a peer to sign as is signed for that peer. Any other refusal
            // goes out unsigned, as 401 "bad_signature" when it carries no status or code of its
            // own.
            if (refusal?.SignAs is { } unknown)
            {
                await SignedAsync(context, unknown, refusal.Status, refusal.Code, outcome: null);
                return;
            }

            context.Response.StatusCode = refusal?.Status ?? StatusCodes.Status401Unauthorized;
            await context.Response.WriteAsJsonAsync(new
            {
                code = refusal?.Code ?? "bad_signature",
                serverTimeUtc = refusal?.ServerTimeUtc,
            });
            return;
        }

        // Past here the device has proven it holds the key, so every answer is signed.
        var command = DesktopSyncReplayMiddleware.ParseCommand(body);
        if (command is null)
        {
            await SignedAsync(context, peer, StatusCodes.Status400BadRequest, "invalid", outcome: null);
            return;
        }

        // A device is paired to exactly one business, so a command for any other business is
        // refused even with a valid signature.
        if (command.BusinessId != peer.BusinessId)
        {
            await SignedAsync(context, peer, StatusCodes.Status403Forbidden, "not_shared", outcome: null);
            return;
        }

        if (DesktopSyncCaptureMiddleware.StaysLocal(command.Method, new PathString(command.Path))
            || !LanHubReplayRules.BookkeepingOnly(command.Path, peer.BusinessId))
        {
            await SignedAsync(context, peer, StatusCodes.Status403Forbidden, "local_only", outcome: null);
            return;
        }

        // Before the owner is fetched: a second arrival of a command that was
        // applied costs a query, not a token minted.
        var receiver = context.RequestServices.GetRequiredService<DesktopSyncReceiverService>();
        if (await receiver.AlreadyAppliedAsync(command.BusinessId, command.CommandId, context.RequestAborted))
        {
            await SignedAsync(context, peer, StatusCodes.Status200OK, code: null, outcome: "duplicate");
            return;
        }

        // The replay runs as the business owner, with a bearer token in place
        // of any cookie the request carried.
        var tokens = context.RequestServices.GetRequiredService<LanHubOwnerTokens>();
        var token = await tokens.GetAsync(context.RequestServices, command.BusinessId, context.RequestAborted);
        if (token is null)
        {
            await SignedAsync(context, peer, StatusCodes.Status503ServiceUnavailable, "no_owner", outcome: null);
            return;
        }

        // Removed so that cookie authentication cannot run the replay as whoever the cookie
        // belongs to, rather than as the owner.
        if (context.Request.Headers.ContainsKey("Cookie"))
        {
            context.Request.Headers.Remove("Cookie");
        }

        context.Request.Headers.Authorization = $"Bearer {token}";

        // The device's actor claim certifies nothing here: the entry is
        // attributed to the owner the hub signs in as.
        command = command with { ActorUserId = null };

        // The verdict is known only once the kernel has run, and the response
        // hook is the last place the header can still be added.
        context.Response.OnStarting(() =>
        {
            // Only a successful answer can be marked diverged. A failure, such as a 500 from the
            // replay, never carries the header.
            var diverged = context.Response.StatusCode is >= 200 and < 300
                && context.Items["desktop-sync.replay-scope"] is ReplayEntityIdScope { LeftUnused: true };
            if (diverged)
            {
                context.Response.Headers["X-Cytanex-Lan-Diverged"] = "1";
            }

            // Signed last, so the headers above are inside what is signed.
            LanHubPeerAuth.SignResponse(
                context.Response, peer, context.Response.StatusCode,
                LanHubSigning.ReplayDigest(context.Response.Headers["X-Cytanex-Sync"].ToString(), diverged));
            return Task.CompletedTask;
        });

        // The owner token can be refused here, for example when the owner was signed out after the
        // token was cached.
        await DesktopSyncReplayMiddleware.ReplayAsync(context, next, command, log);

        // A refused token is dropped, so the next request mints a new one.
        if (context.Response.StatusCode == StatusCodes.Status401Unauthorized)
        {
            tokens.Forget(command.BusinessId);
        }

        log.LogInformation("LAN replay {CommandId} from {DeviceId} {Method} {Path} → {Status}",
            command.CommandId, peer.DeviceId, command.Method, command.Path, context.Response.StatusCode);
    }

    /// <summary>
    /// Answers that never reach the replay. The outcome header and status are set before signing,
    /// because the signature covers both. A missing code gives an empty JSON object; a code gives a
    /// problem body.
    /// </summary>
    private static async Task SignedAsync(HttpContext context, LanHubPeer peer, int status, string? code, string? outcome)
    {
        if (outcome is not null)
        {
            context.Response.Headers["X-Cytanex-Sync"] = outcome;
        }

        context.Response.StatusCode = status;
        LanHubPeerAuth.SignResponse(
            context.Response, peer, status, LanHubSigning.ReplayDigest(outcome, diverged: false));

        if (code is null)
        {
            context.Response.ContentType = "application/json";
            await context.Response.WriteAsync("{}");
        }
        else
        {
            context.Response.ContentType = "application/problem+json";
            await context.Response.WriteAsJsonAsync(new { title = "LAN hub", status, code });
        }
    }
}

/// <summary>
/// Access tokens this hub signs in with as each business's owner, cached until
/// shortly before they expire.
/// </summary>
/// <remarks>
/// The cache is filled under a single lock, so concurrent requests for a
/// missing token mint it once.
/// </remarks>
public sealed class LanHubOwnerTokens
{
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, (string Token, DateTimeOffset Valid)> cache = new();

    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// Give up on a token that just came back refused, so the next request for
    /// the same business pays for a new one instead of carrying a dead value for
    /// the rest of the margin.
    /// </summary>
    public void Forget(Guid businessId)
    {
        cache.TryRemove(businessId, out _);
    }

    /// <summary>
    /// Returns null when the business is deleted or missing, has no owner, or the owner cannot be
    /// loaded. Nothing is cached then, so the next call queries again.
    /// </summary>
    public async Task<string?> GetAsync(IServiceProvider requestServices, Guid businessId, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        if (cache.TryGetValue(businessId, out var hit) && hit.Valid > now)
        {
            return hit.Token;
        }

        await gate.WaitAsync(ct);
        try
        {
            // Checked again inside the gate, because a token may have been minted while this call
            // waited. The gate is shared by all businesses, so minting for one holds up misses for
            // every other.
            if (cache.TryGetValue(businessId, out hit) && hit.Valid > now)
            {
                return hit.Token;
            }

            // The lookup gets a scope of its own, disposed before returning, so the context it
            // resolves does not outlive this call.
            using var scope = requestServices.CreateScope();
            var scoped = scope.ServiceProvider;
            var db = scoped.GetRequiredService<AppDbContext>();

            var ownerId = await db.Businesses
                .IgnoreQueryFilters()
                .AsNoTracking()
                .Where(b => b.Id == businessId && !b.IsDeleted)
                .Select(b => (Guid?)b.OwnerUserId)
                .FirstOrDefaultAsync(ct);
            if (ownerId is null)
            {
                return null;
            }

            var owner = await scoped.GetRequiredService<IAegisRepo>().GetUserAsync(ownerId.Value, ct);
            if (owner is null)
            {
                return null;
            }

            var tokens = scoped.GetRequiredService<Aegis.Security.Core.Abstractions.ITokenService>();
            var pair = await tokens.IssueAsync(
                owner, $"lanhub:{businessId:n}", null,
                "Cytanex LAN hub", "LAN hub", ct);

            // Two minutes short of expiry, on this box's clock.
            var validUntil = now + pair.ExpiresIn - TimeSpan.FromMinutes(2);
            cache[businessId] = (pair.AccessToken, validUntil);
            return pair.AccessToken;
        }
        finally
        {
            gate.Release();
        }
    }
}
