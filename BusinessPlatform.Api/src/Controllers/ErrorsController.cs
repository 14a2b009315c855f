/*
 * Serves admin read and delete endpoints over the SupportErrors set of the EF Core context, all
 * behind the "SuperAdminOnly" authorization policy. Summary counts errors and warnings inside time
 * windows on LastSeenUtc and groups the last day's rows by Source. List returns filtered rows
 * newest first, one page at a time, and Clear deletes rows matching optional filters. Each action
 * builds its own query on the injected context and shares no state with the others.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Authorize(Policy = "SuperAdminOnly")]
[Route("api/admin/support-errors")]
public sealed class ErrorsController(AppDbContext db) : ControllerBase
{
    [HttpGet("summary")]
    public async Task<IActionResult> Summary(CancellationToken ct)
    {
        var cutoff24h = DateTime.UtcNow.AddHours(-24);
        var cutoff1h = DateTime.UtcNow.AddHours(-1);

        var errors24h = await db.SupportErrors
            .CountAsync(e => e.LastSeenUtc > cutoff24h && e.Level == "Error", ct);
        var warnings24h = await db.SupportErrors
            .CountAsync(e => e.LastSeenUtc > cutoff24h && e.Level == "Warning", ct);
        var errors1h = await db.SupportErrors
            .CountAsync(e => e.LastSeenUtc > cutoff1h && e.Level == "Error", ct);

        var bySource = await db.SupportErrors
            .Where(e => e.LastSeenUtc > cutoff24h)
            .GroupBy(e => e.Source)
            .Select(g => new ErrorSourceCountDto(g.Key, g.Count()))
            .ToListAsync(ct);

        return Ok(new ErrorSummaryDto(errors24h, warnings24h, errors1h, bySource));
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] string? level,
        [FromQuery] string? source,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 50,
        CancellationToken ct = default)
    {
        // For example, page=0 and pageSize=500 become page 1 and size 200, while page=3 and size
        // 50 skip 100 rows.
        pageSize = Math.Clamp(pageSize, 1, 200);
        page = Math.Max(page, 1);

        var query = db.SupportErrors.AsQueryable();
        if (!string.IsNullOrWhiteSpace(level)) query = query.Where(e => e.Level == level);
        if (!string.IsNullOrWhiteSpace(source)) query = query.Where(e => e.Source == source);

        // Total is counted on the filtered query before paging, so it reports all matching rows,
        // not just this page.
        var total = await query.CountAsync(ct);
        var items = await query
            .OrderByDescending(e => e.LastSeenUtc)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        return Ok(new { total, page, pageSize, items });
    }

    [HttpDelete]
    public async Task<IActionResult> Clear(
        [FromQuery] string? fingerprint,
        [FromQuery] int? olderThanDays,
        CancellationToken ct)
    {
        // With neither filter supplied, the query stays unfiltered and every row is deleted.
        var query = db.SupportErrors.AsQueryable();
        if (!string.IsNullOrWhiteSpace(fingerprint)) query = query.Where(e => e.Fingerprint == fingerprint);
        if (olderThanDays.HasValue)
        {
            var cutoff = DateTime.UtcNow.AddDays(-olderThanDays.Value);
            // The comparison is strict, so a row last seen exactly at the cutoff is kept.
            query = query.Where(e => e.LastSeenUtc < cutoff);
        }

        // This runs one delete statement in the database without loading entities and returns the
        // affected row count.
        var removed = await query.ExecuteDeleteAsync(ct);
        return Ok(new { removed });
    }
}

public sealed record ErrorSummaryDto(int Errors24h, int Warnings24h, int Errors1h, IReadOnlyList<ErrorSourceCountDto> BySource);
public sealed record ErrorSourceCountDto(string Source, int Count);
public sealed record ClearErrorsInput(string? Fingerprint, int? OlderThanDays);
