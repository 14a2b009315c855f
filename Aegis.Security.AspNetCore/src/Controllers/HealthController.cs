/*
 * Reports readiness by first listing roles through the repository and then writing a short-lived
 * cache key, answering 503 with the failing part named, or 200 when both succeed.
 */
using Aegis.Security.Core.Abstractions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Aegis.Security.AspNetCore.Controllers;

[ApiController]
[Route("health")]
[AllowAnonymous]
public sealed class HealthController : ControllerBase
{
    private readonly IAegisRepo _repo;
    private readonly IAegisCache _cache;

    public HealthController(IAegisRepo repo, IAegisCache cache)
    {
        _repo = repo;
        _cache = cache;
    }

    /// <summary>
    /// Checks run in order, so a database failure returns before the cache is tried; the
    /// "aegis:health" entry expires after five seconds.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
    {
        // Quick DB check: list roles.
        try { await _repo.ListRolesAsync(ct); }
        catch (Exception ex) { return StatusCode(503, new { status = "db_down", detail = ex.Message }); }

        // Cache write check.
        try { await _cache.SetAsync("aegis:health", DateTimeOffset.UtcNow, TimeSpan.FromSeconds(5), ct); }
        catch (Exception ex) { return StatusCode(503, new { status = "cache_down", detail = ex.Message }); }

        return Ok(new { status = "healthy", timestamp = DateTimeOffset.UtcNow });
    }
}
