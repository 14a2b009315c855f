/*
 * Exposes platform-admin endpoints to list, create and delete IP bans, leaving storage to
 * IIpBanEnforcement and writing an audit entry after each create or delete. Creation parses the
 * input as an IP or CIDR, rejects invalid or too-broad targets with validation errors, and stores
 * the parsed network's string form with an optional clamped expiry.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

public sealed record IpBanDto(Guid Id, string Cidr, string Reason, DateTimeOffset CreatedAtUtc, DateTimeOffset? ExpiresAtUtc, bool Active);
public sealed record CreateIpBanInput(string Cidr, string Reason, int? Days);

/// <summary>Platform-level IP blocks (CIDR, IPv4/IPv6) with an optional expiry. Platform admin
/// only; a match yields 403 for everyone, including platform admins.</summary>
[ApiController]
[Route("api/ip-bans")]
[Authorize(Policy = Policies.RequirePlatformAdmin)]
public sealed class IpBanController(IIpBanEnforcement bans, ICurrentUser user, AuditRecorder audit) : ControllerBase
{
    [HttpGet]
    public async Task<IReadOnlyList<IpBanDto>> List(CancellationToken ct)
    {
        var rows = await bans.ListAsync(ct);
        // Active is computed from the current UTC time on each call, so the response can change
        // while the row stays the same.
        return rows.Select(r => new IpBanDto(r.Id, r.Cidr, r.Reason, r.CreatedAtUtc, r.ExpiresAtUtc, r.IsActiveAt(DateTimeOffset.UtcNow))).ToList();
    }

    [HttpPost]
    public async Task<IActionResult> Create(CreateIpBanInput input, CancellationToken ct)
    {
        if (!IpBanTarget.TryParse(input.Cidr, out var network))
            throw new ValidationException("invalid_cidr", "Adresa: IP (npr. 203.0.113.5) ili CIDR (npr. 203.0.113.0/24, 2001:db8::/32).");
        var canonical = network.ToString();
        if (IpBanTarget.Covers(canonical, 0))
            throw new ValidationException("too_broad", "Isuviše široka adresa — ne može se blokirati cijeli opseg.");
        // Days is clamped to 1–3650, so 0 gives a one-day ban, 5000 gives 3650 days, and null
        // means no expiry.
        DateTimeOffset? expires = input.Days is { } d ? DateTimeOffset.UtcNow.AddDays(Math.Clamp(d, 1, 3650)) : null;
        var row = await bans.AddAsync(canonical, input.Reason?.Trim() ?? "", expires, user.UserId, ct);
        await audit.RecordAsync("ip.ban", "IpBan", row.Id, canonical, new { row.ExpiresAtUtc }, ct);
        // Active is reported as true instead of evaluated, since any expiry just set lies at least
        // a day ahead.
        return Ok(new IpBanDto(row.Id, row.Cidr, row.Reason, row.CreatedAtUtc, row.ExpiresAtUtc, true));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        await bans.DeleteAsync(id, ct);
        await audit.RecordAsync("ip.unban", "IpBan", id, null, null, ct);
        return NoContent();
    }
}
