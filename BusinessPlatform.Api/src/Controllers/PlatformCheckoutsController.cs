/*
 * Staff-only admin endpoints over checkout attempts, where each action hands its route, query or
 * body values to ICheckoutAttemptService and wraps the answer. List builds a PageRequest from page
 * and pageSize and filters by outcome, which defaults to "abandoned". List and Stats always answer
 * 200 with the service's value, while Update converts the service's result through ToOk.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Checkouts that were left behind — the list staff call from. Staff only.
/// </summary>
[ApiController]
[Authorize]
[Route("api/admin/platform/checkouts")]
public sealed class PlatformCheckoutsController : ControllerBase
{
    private readonly ICheckoutAttemptService _checkouts;

    public PlatformCheckoutsController(ICheckoutAttemptService checkouts) => _checkouts = checkouts;

    /// <summary>Filtered by <c>outcome</c>; <c>abandoned</c> unless asked otherwise.</summary>
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] string outcome = "abandoned",
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default)
        => Ok(await _checkouts.ListAsync(outcome, new PageRequest(page, pageSize), ct));

    [HttpGet("stats")]
    public async Task<IActionResult> Stats(CancellationToken ct)
        => Ok(await _checkouts.StatsAsync(ct));

    /// <summary>
    /// The guid route constraint means a non-GUID id never matches this action, so the service only
    /// ever receives a parsed Guid.
    /// </summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateCheckoutInput input, CancellationToken ct)
        => (await _checkouts.UpdateAsync(id, input, ct)).ToOk();
}
