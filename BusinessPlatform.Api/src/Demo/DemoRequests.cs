using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Demo;

/// <summary>
/// An admin's choice of Template for one trade.
/// </summary>
/// <param name="BusinessId">The business that serves as the trade's demo.</param>
/// <param name="AsOf">The "today" the catalogue was seeded against.</param>
public sealed record DemoTemplateInput(Guid BusinessId, DateOnly AsOf);

/// <summary>One trade's Template, as the platform's admins see it.</summary>
public sealed record DemoTemplateRow(string Trade, Guid? BusinessId, string? BusinessName, DateOnly? AsOf);

/// <summary>The demo page's whole view — the trades, and how many demos are live.</summary>
public sealed record DemoAdminDto(IReadOnlyList<DemoTemplateRow> Templates, int LiveDemos);

/// <summary>
/// Demo sign-in for visitors, and the admin screen that picks each trade's Template.
/// </summary>
[ApiController]
public sealed class DemoController : ControllerBase
{
    private readonly DemoService _demo;
    private readonly ICurrentUser _user;
    private readonly AppDbContext _db;

    public DemoController(DemoService demo, ICurrentUser user, AppDbContext db)
    {
        _demo = demo;
        _user = user;
        _db = db;
    }

    /// <summary>The demo trades, in the picker's order — only ones with a live Template.</summary>
    [HttpGet("api/public/demo/trades"), AllowAnonymous, EnableRateLimiting("public-read")]
    public async Task<IActionResult> Trades(CancellationToken ct)
    {
        var templates = await _demo.TemplatesAsync(ct);
        // Only trades that have a Template are offered, kept in the fixed order of
        // DemoService.Trades rather than in the order the templates come back.
        return Ok(DemoService.Trades.Where(templates.ContainsKey).ToList());
    }

    /// <summary>
    /// A visitor chose a trade — sign them in to a demo of it.
    /// </summary>
    [HttpPost("api/public/demo/start"), AllowAnonymous, EnableRateLimiting("public-demo")]
    public async Task<IActionResult> Start([FromBody] StartDemoInput input, CancellationToken ct)
        => (await _demo.StartAsync(input.Trade,
                HttpContext.Connection.RemoteIpAddress?.ToString(),
                Request.Headers.UserAgent.ToString() is { Length: > 0 } ua
                    ? ua[..Math.Min(ua.Length, 512)] : null, ct))
            .ToOk();

    /// <summary>
    /// A visitor finished — their demo ends and the sign-in is revoked.
    /// </summary>
    [HttpPost("api/demo/finish"), AnyMember("a demo visitor ends their own demo; refused for anyone who is not one")]
    public async Task<IActionResult> Finish([FromServices] Aegis.Security.Core.Abstractions.IAegisSessionRevocationStore revocations,
        CancellationToken ct)
    {
        // A false result means the caller's sign-in is not a demo, so nothing is revoked and the
        // answer is a not-found problem.
        if (!await _demo.FinishAsync(_user.UserId, ct))
        {
            return ApiResults.Problem(Error.NotFound("This sign-in is not a demo."));
        }

        // The token is revoked only after the demo has ended, and only when it carries a non-empty
        // jti. Without a jti the demo still ends, but the token itself stays valid.
        var jti = User.FindFirst("jti")?.Value;
        if (jti is { Length: > 0 })
        {
            await revocations.RevokeAsync([jti], ct);
        }
        return NoContent();
    }

    /// <summary>The platform's view of what each trade demos as.</summary>
    [HttpGet("api/admin/demo")]
    public async Task<IActionResult> Admin(CancellationToken ct)
    {
        var templates = await _demo.TemplatesAsync(ct);
        var ids = templates.Values.Select(t => t.BusinessId).ToList();
        // Query filters are bypassed so that a Template whose business is filtered out still shows
        // a name on the admin screen.
        var names = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => ids.Contains(b.Id))
            .ToDictionaryAsync(b => b.Id, b => b.Name, ct);

        var now = DateTimeOffset.UtcNow;
        // A session counts as live while its expiry lies in the future. The count does not depend
        // on how the session ended.
        var live = await _db.DemoSessions.CountAsync(d => d.ExpiresAtUtc > now, ct);

        // Every known trade gets a row, including trades with no Template, whose fields are all
        // null.
        return Ok(new DemoAdminDto(
            DemoService.Trades.Select(trade => templates.TryGetValue(trade, out var t)
                ? new DemoTemplateRow(trade, t.BusinessId, names.GetValueOrDefault(t.BusinessId), t.AsOf)
                : new DemoTemplateRow(trade, null, null, null)).ToList(), live));
    }

    /// <summary>Make a business the demo of a trade. The next visit reads the new Template.</summary>
    [HttpPut("api/admin/demo/templates/{trade}")]
    public async Task<IActionResult> SetTemplate(string trade, [FromBody] DemoTemplateInput input, CancellationToken ct)
    {
        // Unknown trades are refused here. RemoveTemplate does no such check and passes any trade
        // straight through.
        if (!DemoService.Trades.Contains(trade))
        {
            return ApiResults.Problem(Error.Validation("Unknown trade."));
        }
        // The business must exist and must not be deleted. Query filters are bypassed so that this
        // flag alone decides.
        if (!await _db.Businesses.IgnoreQueryFilters().AnyAsync(b => b.Id == input.BusinessId && !b.IsDeleted, ct))
        {
            return ApiResults.Problem(Error.NotFound("No such business."));
        }
        await _demo.SetTemplateAsync(trade, new DemoTemplate(input.BusinessId, input.AsOf), ct);
        return NoContent();
    }

    /// <summary>Stop demoing a trade.</summary>
    [HttpDelete("api/admin/demo/templates/{trade}")]
    public async Task<IActionResult> RemoveTemplate(string trade, CancellationToken ct)
    {
        await _demo.SetTemplateAsync(trade, null, ct);
        return NoContent();
    }
}
