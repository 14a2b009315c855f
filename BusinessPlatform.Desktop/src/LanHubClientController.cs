/*
 * Serves owner-only HTTP endpoints that link this machine's copy of a shop to a shop computer on
 * the local network: join, list links, force a sync round, reseed and leave. Every action on a
 * known business first passes MayManageAsync, which decides from the local database whether the
 * current user may act for that shop. Join, sync-now and reseed then try the per-business gate and
 * answer "busy" instead of waiting. They release the gate in finally, so a thrown or cancelled
 * call does not leave the shop locked. Leave skips the gate and gets a refusal back from the
 * client while unsent work remains.
 */
using BusinessPlatform.Desktop.Licensing;
using BusinessPlatform.Desktop.Sync;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Desktop;

/// <summary>Body of POST join.</summary>
public sealed record HubJoinInput(string Uri, bool ReplaceLocal = false);

/// <summary>Body for reseed / sync-now / leave.</summary>
public sealed record HubBusinessInput(Guid BusinessId);

public sealed record HubRevokeInput(Guid BusinessId, string DeviceId);

/// <summary>Joined shops and Join on this machine. Every action is the owner's, and joining
/// checks the licence here.</summary>
[ApiController]
[Route("api/desktop/sync/hub")]
[Authorize]
public sealed class LanHubClientController(LanHubClient client,
    LanHubStore hubStore,
    DesktopSyncStore store,
    LanHubGate gate,
    DesktopLicenseManager licenses,
    ICurrentUser user,
    AppDbContext db)
    : ControllerBase
{
    [HttpPost("join")]
    public async Task<IActionResult> Join([FromBody] HubJoinInput input, CancellationToken ct)
    {
        // A missing claims object is treated like a licence without shared writes. The check runs
        // before the URI is parsed or the database is touched.
        var claims = licenses.Current.Claims;
        if (claims is null || !claims.SharesWrites)
        {
            return StatusCode(StatusCodes.Status403Forbidden,
                new { error = "needs_multi_device", message = "Joining a shop on Wi-Fi needs a Multi-device licence." });
        }

        // Parse first, then check whose shop it is.
        var parsed = LanHubClient.ParseJoinUri(input.Uri ?? "");
        // An unparseable URI skips the ownership check and the gate, because there is no business
        // id to check or lock. Its raw text goes straight to JoinAsync.
        if (parsed is not null && !await MayManageAsync(parsed.BusinessId, ct))
        {
            return StatusCode(StatusCodes.Status403Forbidden,
                new { error = "not_owner", message = "Only the shop owner can do this." });
        }

        if (parsed is null)
        {
            return Ok(await client.JoinAsync(input.Uri ?? "", user.UserId, ct));
        }

        // Joining a shop this computer already holds a copy of is handed back to the caller
        // unless replacing the local copy was asked for.
        if (!input.ReplaceLocal && await hubStore.LinkAsync(parsed.BusinessId, ct) is null && await db.Businesses.IgnoreQueryFilters().AnyAsync(b => b.Id == parsed.BusinessId, ct))
        {
            // Reached only when all three hold: replacement was not asked for, this shop has no
            // hub link yet (a linked shop counts as a re-join), and a business row with that id
            // exists. Soft-deleted or filtered rows count too, because IgnoreQueryFilters is used.
            return Conflict(new { error = "local_copy", message = "This computer already has its own copy of this shop. Joining replaces it with the shop computer's." });
        }

        // The same gate that serialises rounds keeps two joins of one shop from running together.
        if (!gate.TryEnter(parsed.BusinessId))
        {
            return Ok(LanHubRoundResult.Of("busy"));
        }

        // finally releases the gate even when JoinAsync throws or the token is cancelled.
        try
        {
            return Ok(await client.JoinAsync(input.Uri ?? "", user.UserId, ct));
        }
        finally
        {
            gate.Exit(parsed.BusinessId);
        }
    }

    [HttpGet("links")]
    public async Task<IActionResult> Links(CancellationToken ct)
    {
        var results = new List<object>();
        // Links for shops the user may not manage are left out silently rather than failing the
        // whole list.
        foreach (var link in await hubStore.LinksAsync(ct))
        {
            if (!await MayManageAsync(link.BusinessId, ct))
            {
                continue;
            }

            // The name is an empty string when no local business row matches the link.
            var bizName = await db.Businesses.IgnoreQueryFilters()
                .Where(b => b.Id == link.BusinessId).Select(b => b.Name).FirstOrDefaultAsync(ct) ?? "";
            // The first count of the pair is reported as pendingOut and the second as waitingIn.
            var counts = await store.CountsAsync(link.BusinessId, ct);

            results.Add(new
            {
                businessId = link.BusinessId,
                businessName = bizName,
                hubName = link.HubName,
                state = link.State,
                series = link.Series,
                hosts = link.Hosts,
                lastSyncAtUtc = link.LastSyncAtUtc,
                lastPullAtUtc = link.LastPullAtUtc,
                lastError = link.LastError,
                pendingOut = counts.Item1,
                waitingIn = counts.Item2,
            });
        }

        return Ok(results);
    }

    [HttpPost("sync-now")]
    public async Task<IActionResult> SyncNow([FromBody] HubBusinessInput input, CancellationToken ct)
    {
        if (!await MayManageAsync(input.BusinessId, ct))
        {
            return NotOwner();
        }

        // A round already running for this shop answers busy instead of racing it.
        if (!gate.TryEnter(input.BusinessId))
        {
            return Ok(LanHubRoundResult.Of("busy"));
        }

        try
        {
            // The round runs while holding the gate, and finally releases it on every exit path.
            return Ok(await client.RoundAsync(input.BusinessId, ct));
        }
        finally
        {
            gate.Exit(input.BusinessId);
        }
    }

    [HttpPost("reseed")]
    public async Task<IActionResult> Reseed([FromBody] HubBusinessInput input, CancellationToken ct)
    {
        if (!await MayManageAsync(input.BusinessId, ct))
        {
            return NotOwner();
        }

        if (!gate.TryEnter(input.BusinessId))
        {
            return Ok(LanHubRoundResult.Of("busy"));
        }

        try
        {
            // Like join, reseed passes the current user id through to the client.
            return Ok(await client.SeedAsync(input.BusinessId, user.UserId, ct));
        }
        finally
        {
            gate.Exit(input.BusinessId);
        }
    }

    [HttpPost("leave")]
    public async Task<IActionResult> Leave([FromBody] HubBusinessInput input, CancellationToken ct)
    {
        if (!await MayManageAsync(input.BusinessId, ct))
        {
            return NotOwner();
        }

        // Not through the gate; a leave is refused while unsent work remains.
        if (!await client.LeaveAsync(input.BusinessId, ct))
        {
            return Conflict(new { error = "unsent", message = "Some sales on this device are not on the shop computer yet. Sync first." });
        }

        return NoContent();
    }

    /// <summary>
    /// Applies three checks in turn. If the shop exists locally, only its owner may manage it. If
    /// it does not, an owner of any live local shop may. Failing that, only a user with no
    /// membership rows may. For example, with no local row for the shop, a user owning nothing but
    /// holding one membership gets false, while a user with neither gets true.
    /// </summary>
    private async Task<bool> MayManageAsync(Guid businessId, CancellationToken ct)
    {
        // Soft-deleted rows are excluded, so a deleted local copy falls through to the wider
        // checks below.
        var biz = await db.Businesses.IgnoreQueryFilters()
            .Where(b => b.Id == businessId && !b.IsDeleted).Select(b => (Guid?)b.OwnerUserId).FirstOrDefaultAsync(ct);
        if (biz is { } owner)
        {
            return owner == user.UserId;
        }

        if (await db.Businesses.IgnoreQueryFilters().AnyAsync(b => b.OwnerUserId == user.UserId && !b.IsDeleted, ct))
        {
            return true;
        }

        return !await db.BusinessMembers.IgnoreQueryFilters().AnyAsync(m => m.AegisUserId == user.UserId, ct);
    }

    /// <summary>
    /// This is the same 403 body that Join builds inline, so callers see one error shape for
    /// "not_owner".
    /// </summary>
    private ObjectResult NotOwner() => StatusCode(StatusCodes.Status403Forbidden, new { error = "not_owner", message = "Only the shop owner can do this." });
}
