using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Support;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Who the app will not answer — and the only screen on which that list shows itself.
/// Staff can list the blocked ranges, add a range by hand, and lift a ban.
/// </summary>
[ApiController]
[Authorize]
[Route("api/admin/platform/ip-bans")]
public sealed class PlatformIpBansController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly IpBanList _bans;

    public PlatformIpBansController(AppDbContext db, IpBanList bans)
    {
        _db = db;
        _bans = bans;
    }

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        // Only the 500 newest rows come back, so older bans exist but do not show. One "now" is
        // taken before the query so every row's active flag is judged at the same instant. A null
        // expiry counts as permanent.
        var rows = await _db.IpBans.AsNoTracking()
            .OrderByDescending(b => b.CreatedAtUtc)
            .Take(500)
            .Select(b => new IpBanDto(
                b.Id, b.Cidr, b.Reason, b.CreatedAtUtc, b.ExpiresAtUtc,
                b.ExpiresAtUtc == null || b.ExpiresAtUtc > now))
            .ToListAsync(ct);

        return Ok(rows);
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateIpBanInput input, CancellationToken ct)
    {
        if (!IpBanRules.TryParse(input.Cidr, out var range, out var why))
            return ApiResults.Problem(Error.Validation(why!));

        var reason = input.Reason?.Trim();
        if (string.IsNullOrEmpty(reason) || reason.Length > 300)
            return ApiResults.Problem(Error.Validation("Say why, in a few words — the next operator will need to know."));

        // Days is nullable. Null and 0 both pass and mean no expiry. The upper bound of 3650 is
        // about ten years.
        if (input.Days is < 0 or > 3650)
            return ApiResults.Problem(Error.Validation("Choose how long the ban lasts."));

        // The address the operator is standing on. A server that will not let them
        // back in after they make the mistake is the classic way to brick yourself out.
        var caller = HttpContext.Connection.RemoteIpAddress;
        if (caller is not null && range.Contains(caller.IsIPv4MappedToIPv6 ? caller.MapToIPv4() : caller))
            return ApiResults.Problem(Error.Validation("That range includes the address you are using right now."));

        // The formatted range, not the raw input, is what gets stored and matched against existing
        // rows.
        var cidr = IpBanRules.Format(range);
        DateTimeOffset? expires = input.Days is > 0 ? DateTimeOffset.UtcNow.AddDays(input.Days.Value) : null;

        // Banning a range that is already listed overwrites its reason and expiry instead of
        // adding a second row.
        var existing = await _db.IpBans.FirstOrDefaultAsync(b => b.Cidr == cidr, ct);
        if (existing is null)
            _db.IpBans.Add(existing = new IpBan { Cidr = cidr });

        existing.Reason = reason;
        existing.ExpiresAtUtc = expires;

        try
        {
            await _db.SaveChangesAsync(ct);
        }
        catch (DbUpdateException)
        {
            // A concurrent writer won the unique index.
            return ApiResults.Problem(Error.Conflict("That address was just banned by someone else."));
        }

        // Reloads only after the save succeeds; the conflict path returns before this, so the
        // in-memory list is left as it was.
        await _bans.ReloadAsync(ct);
        // Active is true by construction: expiry is either null or Days in the future.
        return Ok(new IpBanDto(existing.Id, existing.Cidr, existing.Reason, existing.CreatedAtUtc, existing.ExpiresAtUtc, true));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        // An unknown id deletes nothing and still answers 204. The list is reloaded either way.
        await _db.IpBans.Where(b => b.Id == id).ExecuteDeleteAsync(ct);
        await _bans.ReloadAsync(ct);
        return NoContent();
    }
}
