using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Lets you read the errors the server records about itself — so you can see what is actually failing
/// without opening a log file at all.
/// </summary>
/// <remarks>
/// Lives under <c>/api/admin/platform</c>: the log holds attempted account identifiers, request paths
/// and exception detail, and has no business showing any of that to a shop.
/// Read-mostly: the one mutation here is <see cref="Clear"/>, which clears the server's own record of
/// its incidents — it never edits or removes a business record.
/// </remarks>
[ApiController]
[Authorize]
[Route("api/admin/platform/errors")]
public sealed class PlatformErrorsController(AppDbContext db)
    : ControllerBase
{
    /// <summary>Recent errors, newest first, with optional filters.</summary>
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] BusinessPlatform.Domain.Support.ErrorLevel? level,
        [FromQuery] string? source,
        [FromQuery] string? fingerprint,
        [FromQuery] Guid? userId,
        [FromQuery] Guid? businessId,
        [FromQuery] string? q,
        [FromQuery] int days = 7,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
    {
        var request = new PageRequest(page, pageSize);
        // days is held to 1–90, so 0 reads the last day and 500 reads the last 90.
        var since = DateTimeOffset.UtcNow.AddDays(-Math.Clamp(days, 1, 90));
        var rows = db.ErrorLogs.AsNoTracking().Where(e => e.OccurredAtUtc >= since);

        // level is a floor: that level and every higher one.
        if (level is { } min) rows = rows.Where(e => e.Level >= min);
        if (!string.IsNullOrWhiteSpace(source)) rows = rows.Where(e => e.Source == source);
        if (!string.IsNullOrWhiteSpace(fingerprint)) rows = rows.Where(e => e.Fingerprint == fingerprint);
        if (userId is { } u) rows = rows.Where(e => e.UserId == u);
        if (businessId is { } b) rows = rows.Where(e => e.BusinessId == b);

        if (!string.IsNullOrWhiteSpace(q))
        {
            // Backslash is escaped first so the escapes added for % and _ are not doubled. The
            // input 50% becomes %50\%% and matches a literal "50%" anywhere in the text.
            var like = "%" + q.Trim().Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%";
            rows = rows.Where(e => EF.Functions.ILike(e.Message, like, "\\")
                || (e.Path != null && EF.Functions.ILike(e.Path, like, "\\"))
                || (e.Event != null && EF.Functions.ILike(e.Event, like, "\\")));
        }

        // Total counts every filtered row, before paging.
        var total = await rows.CountAsync(ct);
        var items = await rows
            .OrderByDescending(e => e.OccurredAtUtc).ThenBy(e => e.Id)
            .Skip(request.Skip).Take(request.NormalizedSize)
            .Select(e => new ErrorLogRowDto(e.Id, e.OccurredAtUtc, e.Level, e.Source, e.Category, e.Event, e.Message, e.Fingerprint,
                e.Occurrences, e.Method, e.Path, e.StatusCode, e.UserId, e.BusinessId, e.IpAddress, e.Country))
            .ToListAsync(ct);
        return Ok(new PagedResult<ErrorLogRowDto>(items, total, request.NormalizedPage, request.NormalizedSize));
    }

    /// <summary>
    /// What is failing, grouped, so the noisiest thing is at the top instead of buried under fifty
    /// identical rows.
    /// </summary>
    [HttpGet("summary")]
    public async Task<IActionResult> Summary(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        var dayAgo = now.AddHours(-24);
        var hourAgo = now.AddHours(-1);

        var grouped = await db.ErrorLogs.AsNoTracking()
            .Where(e => e.OccurredAtUtc >= dayAgo)
            .GroupBy(e => new { e.Source, IsError = e.Level >= BusinessPlatform.Domain.Support.ErrorLevel.Error })
            .Select(g => new
            {
                g.Key.Source,
                g.Key.IsError,
                Count = g.Sum(e => e.Occurrences),
                LastHour = g.Where(e => e.OccurredAtUtc >= hourAgo).Sum(e => (int?)e.Occurrences) ?? 0
            })
            .ToListAsync(ct);

        // Totals are summed in memory from the grouped rows and weighted by Occurrences, not by
        // row count. Each source's count merges its error and non-error buckets.
        return Ok(new ErrorSummaryDto(
            grouped.Where(g => g.IsError).Sum(g => g.Count),
            grouped.Where(g => !g.IsError).Sum(g => g.Count),
            grouped.Where(g => g.IsError).Sum(g => g.LastHour),
            grouped.GroupBy(g => g.Source).Select(g => new ErrorSourceCountDto(g.Key, g.Sum(x => x.Count))).OrderByDescending(s => s.Count).ToList()));
    }

    /// <summary>One error in full: the recorded stack trace, the trace id, and who/what.</summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
    {
        var e = await db.ErrorLogs.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (e is null) return ApiResults.Problem(Error.NotFound("That error is no longer kept."));

        var userLabel = e.UserId is { } uid
            ? await db.AccountProfiles.AsNoTracking().Where(p => p.UserId == uid).Select(p => p.FullName ?? p.Phone ?? p.Email).FirstOrDefaultAsync(ct)
            : null;
        var businessName = e.BusinessId is { } bid
            ? await db.Businesses.AsNoTracking().IgnoreQueryFilters().Where(b => b.Id == bid).Select(b => b.Name).FirstOrDefaultAsync(ct)
            : null;

        var row = new ErrorLogRowDto(e.Id, e.OccurredAtUtc, e.Level, e.Source, e.Category, e.Event, e.Message, e.Fingerprint,
            e.Occurrences, e.Method, e.Path, e.StatusCode, e.UserId, e.BusinessId, e.IpAddress, e.Country);
        return Ok(new ErrorLogDetailDto(row, e.Detail, e.TraceId, e.UserAgent, e.AppVersion, userLabel, businessName));
    }

    /// <summary>
    /// Clears recorded errors — so after a fix you are watching for regressions, not relitigating the
    /// storm that caused the fix.
    /// </summary>
    /// <param name="input">Either a fingerprint (clears one recurring error) or OlderThanDays (clears the tail).</param>
    [HttpPost("clear")]
    public async Task<IActionResult> Clear([FromBody] ClearErrorsInput input, CancellationToken ct)
    {
        IQueryable<BusinessPlatform.Domain.Support.ErrorLog> scope;

        // A fingerprint wins when both fields are set. OlderThanDays of 0 clears everything
        // recorded before now.
        if (!string.IsNullOrWhiteSpace(input.Fingerprint))
        {
            scope = db.ErrorLogs.Where(e => e.Fingerprint == input.Fingerprint);
        }
        else if (input.OlderThanDays is { } days && days >= 0)
        {
            var cutoff = DateTimeOffset.UtcNow.AddDays(-days);
            scope = db.ErrorLogs.Where(e => e.OccurredAtUtc < cutoff);
        }
        else
        {
            return ApiResults.Problem(Error.Validation("Say which error to clear, or how old."));
        }

        // A runaway deploy can have written thousands of rows into this one bucket — cap each sweep
        // so one click cannot hold a lock while it deletes them all.
        const int batch = 5000;
        // ids stays a query, so the Contains below becomes a subquery inside one DELETE. The
        // oldest rows go first.
        var ids = scope.OrderBy(e => e.OccurredAtUtc).Select(e => e.Id).Take(batch);
        var removed = await db.ErrorLogs.Where(e => ids.Contains(e.Id)).ExecuteDeleteAsync(ct);

        // HasMore is a guess from a full batch. If exactly 5000 rows matched, it is true and the
        // next call removes 0.
        return Ok(new { Removed = removed, HasMore = removed == batch });
    }
}
