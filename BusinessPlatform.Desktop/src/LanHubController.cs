using BusinessPlatform.Desktop.Licensing;
using BusinessPlatform.Desktop.Sync;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Desktop;

/// <summary>
/// Turning Wi-Fi sharing on and off, and handing a phone or tablet its key.
///
/// This is the only part of the hub that the login protects. Every route acts
/// on one shop at a time, and only for that shop's owner.
/// </summary>
[ApiController]
[Route("api/desktop/sync/hub")]
[Authorize]
public sealed class LanHubController(
    LanHubService hub,
    DesktopLicenseManager licenses,
    ICurrentUser user,
    AppDbContext db) : ControllerBase
{
    [HttpPost("enable")]
    public async Task<IActionResult> Enable([FromBody] HubBusinessInput input, CancellationToken ct)
    {
        // The owner check comes before the licence check, so someone who does not own the shop
        // learns nothing about this computer's licence.
        if (!await IsShopOwnerAsync(input.BusinessId, ct))
            return Refuse(StatusCodes.Status403Forbidden, "not_owner", "Only the shop owner can do this.");

        // Phones and tablets need the Multi-device entitlement, and sharing a
        // shop that is already going up to the cloud would write every sale twice.
        var claims = licenses.Current.Claims;
        // No claims at all, as with no licence loaded, is refused the same way as a licence
        // without shared writes.
        if (claims is null || !claims.SharesWrites)
            return Refuse(StatusCodes.Status403Forbidden, "needs_multi_device",
                "Sharing a shop on Wi-Fi needs a Multi-device licence.");

        // Any result other than None maps to a 409 with a readable reason; None alone enables
        // sharing.
        var conflict = await hub.EnableAsync(input.BusinessId, ct);
        if (conflict is LanHubConflict.None) return NoContent();

        // The fallback arm keeps a conflict kind added later from surfacing as an empty message.
        var error = conflict switch
        {
            LanHubConflict.ShopIsHubClient => "This computer gets this shop from another computer. Leave that first.",
            LanHubConflict.CloudShared => "This shop is shared with Cytanex Cloud from this computer; Wi-Fi sharing would send every sale twice.",
            _ => "This shop cannot be shared from here.",
        };
        // The code comes from LanHubConflicts so that clients can branch on it and not on the
        // wording.
        return Conflict(new { code = LanHubConflicts.Code(conflict), error });
    }

    [HttpPost("disable")]
    public async Task<IActionResult> Disable([FromBody] HubBusinessInput input, CancellationToken ct)
    {
        if (!await IsShopOwnerAsync(input.BusinessId, ct))
            return Refuse(StatusCodes.Status403Forbidden, "not_owner", "Only the shop owner can do this.");

        // Disable returns 204 whether or not the shop was shared, so calling it twice is harmless.
        await hub.DisableAsync(input.BusinessId, ct);
        return NoContent();
    }

    [HttpPost("rotate")]
    public async Task<IActionResult> Rotate([FromBody] HubBusinessInput input, CancellationToken ct)
    {
        if (!await IsShopOwnerAsync(input.BusinessId, ct))
            return Refuse(StatusCodes.Status403Forbidden, "not_owner", "Only the shop owner can do this.");

        // Rotating a shop that is not shared is a 404 and not a silent success, so the owner is
        // not told a key was renewed when none exists.
        return await hub.RotateAsync(input.BusinessId, ct) ? NoContent() : NotFound(new { error = "not_shared" });
    }

    [HttpGet("pairing")]
    public async Task<IActionResult> Pairing([FromQuery] Guid businessId, CancellationToken ct)
    {
        if (!await IsShopOwnerAsync(businessId, ct))
            return Refuse(StatusCodes.Status403Forbidden, "not_owner", "Only the shop owner can do this.");

        var pairing = await hub.PairingAsync(businessId, ct);
        if (pairing is null) return NotFound(new { error = "not_shared" });

        // The key is a secret and must never be held by anything that cached the response.
        Response.Headers.CacheControl = "no-store";
        return Ok(pairing);
    }

    [HttpGet("devices")]
    public async Task<IActionResult> Devices([FromQuery] Guid businessId, CancellationToken ct)
    {
        if (!await IsShopOwnerAsync(businessId, ct))
            return Refuse(StatusCodes.Status403Forbidden, "not_owner", "Only the shop owner can do this.");

        var devices = await hub.DevicesAsync(businessId, ct);
        // Only these fields go out; device keys and anything else on the record stay on this
        // computer.
        return Ok(devices.Select(d => new
        {
            deviceId = d.DeviceId,
            deviceName = d.DeviceName,
            series = d.Series,
            firstSeenUtc = d.FirstSeenUtc,
            lastSeenUtc = d.LastSeenUtc,
            isRevoked = d.IsRevoked,
        }));
    }

    [HttpPost("devices/revoke")]
    public async Task<IActionResult> RevokeDevice([FromBody] HubRevokeInput input, CancellationToken ct)
    {
        if (!await IsShopOwnerAsync(input.BusinessId, ct))
            return Refuse(StatusCodes.Status403Forbidden, "not_owner", "Only the shop owner can do this.");

        // A false result covers both an unknown device and one belonging to another shop, and both
        // read as not_found.
        return await hub.RevokeAsync(input.BusinessId, input.DeviceId, ct)
            ? NoContent()
            : NotFound(new { error = "not_found" });
    }

    /// <summary>
    /// Owner only: sharing a shop puts its whole history on the Wi-Fi and lets
    /// any paired device add to it, so a manager cannot do it.
    /// </summary>
    private Task<bool> IsShopOwnerAsync(Guid businessId, CancellationToken ct) =>
        db.Businesses.IgnoreQueryFilters()
            .AnyAsync(b => b.Id == businessId && b.OwnerUserId == user.UserId && !b.IsDeleted, ct);

    /// <summary>A refusal with a machine-readable code and a message.</summary>
    private ObjectResult Refuse(int status, string code, string error) =>
        new(new { code, error }) { StatusCode = status };
}
