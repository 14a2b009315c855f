using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Planning;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The profit planner API. One month at a time: GET reads the plan, PUT
/// writes a target, DELETE clears it. Every call needs the right to see
/// buying prices.
/// </summary>
[ApiController]
[Route("api/profit-plan")]
[RequiresFeature("profit_planner")]
public sealed class ProfitPlanController : TenantControllerBase
{
    private readonly IProfitPlanService _plans;
    private readonly CostAccess _cost;
    public ProfitPlanController(IProfitPlanService plans, CostAccess cost)
    { _plans = plans; _cost = cost; }

    [HttpGet("{month}")]
    public async Task<IActionResult> Get(string month, [FromQuery] Guid? branch, CancellationToken ct)
    {
        // The month is parsed before the permission check, so a badly formed month gets a
        // validation error even for a member without cost rights.
        var m = Parse(month);
        if (m is null) return BadMonth();
        // The plan screen cannot run without cost (profit = sell - buying
        // price) — a member without the right gets a clean no-cost answer,
        // not a crash.
        if (!await _cost.CanSeeAsync(ct)) return NoCost();
        return ApiResults.ToOk(await _plans.GetAsync(m.Value, branch, ct));
    }

    [HttpPut("{month}")]
    public async Task<IActionResult> Save(string month, [FromQuery] Guid? branch,
        [FromBody] SaveProfitTarget input, CancellationToken ct)
    {
        var m = Parse(month);
        if (m is null) return BadMonth();
        // All three verbs repeat the same order: month check, then the cost check, then the
        // service.
        if (!await _cost.CanSeeAsync(ct)) return NoCost();
        return ApiResults.ToOk(await _plans.SaveAsync(m.Value, branch, input, ct));
    }

    // Clears the month's plan, for the whole tenant or for one branch.
    [HttpDelete("{month}")]
    public async Task<IActionResult> Delete(string month, [FromQuery] Guid? branch, CancellationToken ct)
    {
        var m = Parse(month);
        if (m is null) return BadMonth();
        // Clearing a plan is gated as well, so a member without cost rights can't wipe targets
        // they can't see.
        if (!await _cost.CanSeeAsync(ct)) return NoCost();
        return ApiResults.ToNoContent(await _plans.DeleteAsync(m.Value, branch, ct));
    }

    /// <summary>
    /// Appends "-01" and parses exactly yyyy-MM-dd in the invariant culture. "2026-10" becomes 1
    /// Oct 2026, while "2026-1" or "2026-10-05" give null.
    /// </summary>
    private static DateOnly? Parse(string month) =>
        DateOnly.TryParseExact(month + "-01", "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    private static IActionResult BadMonth() =>
        ApiResults.Problem(Error.Validation("Month must look like 2026-10."));

    /// <summary>
    /// This is a Forbidden problem, not an empty plan, so the client can tell "no right" apart from
    /// "no data".
    /// </summary>
    private static IActionResult NoCost() =>
        ApiResults.Problem(Error.Forbidden(
            "The profit plan shows margins, so it needs permission to see buying prices."));
}
