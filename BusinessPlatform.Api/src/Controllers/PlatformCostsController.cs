/*
 * Serves listing, reporting and create, update and delete over operator-entered running costs by
 * delegating to IPlatformCostService. List and summary wrap their data in Ok, while create, update
 * and delete pass the service's result through ToOk or ToNoContent.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Subscriptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Operator-entered platform running costs.
/// </summary>
[ApiController]
[Authorize]
[Route("api/admin/platform/costs")]
public sealed class PlatformCostsController : ControllerBase
{
    private readonly IPlatformCostService _costs;

    public PlatformCostsController(IPlatformCostService costs) { _costs = costs; }

    /// <summary>
    /// An omitted to binds as DateOnly's default and is swapped for DateOnly.MaxValue, making the
    /// range open-ended. An omitted from stays at the default, which equals DateOnly.MinValue, so a
    /// request with neither covers every date.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] DateOnly from, [FromQuery] DateOnly to, CancellationToken ct) =>
        Ok(await _costs.ListAsync(from, to == default ? DateOnly.MaxValue : to, ct));

    /// <summary>
    /// Months falls back to 12 when the query string omits it.
    /// </summary>
    [HttpGet("summary")]
    public async Task<IActionResult> Summary([FromQuery] int months = 12, CancellationToken ct = default) =>
        Ok(await _costs.SummaryAsync(months, ct));

    [HttpPost]
    public async Task<IActionResult> Create(
        [FromBody] PlatformCostInput input, CancellationToken ct) =>
        (await _costs.CreateAsync(input, ct)).ToOk();

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(
        Guid id, [FromBody] PlatformCostInput input, CancellationToken ct) =>
        (await _costs.UpdateAsync(id, input, ct)).ToOk();

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct) =>
        (await _costs.DeleteAsync(id, ct)).ToNoContent();
}
