/*
 * Exposes the point-of-sale held-order tabs over HTTP, passing each request to IOpenOrderService
 * and turning its result into a response. Save and Split first turn a failure into a problem
 * response. On success they check a Stale flag and answer 409 Conflict with the server's current
 * copy instead of 200.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>The POS held-order tabs.</summary>
[ApiController]
[Route("api/pos/open-orders")]
public sealed class OpenOrdersController(IOpenOrderService orders) : TenantControllerBase
{
    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
        => Ok(await orders.ListAsync(ct));

    /// <summary>Save the order — a 409 with the current order when the save is stale.</summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Save(Guid id, [FromBody] SaveOpenOrder input, CancellationToken ct)
    {
        // A stale save still counts as success, so the 409 carries the stored order for the client
        // to reconcile against.
        var result = await orders.SaveAsync(id, input, ct);
        if (result.IsFailure) return ApiResults.Problem(result.Error);
        return result.Value.Stale ? StatusCode(StatusCodes.Status409Conflict, result.Value.Order)
                                  : Ok(result.Value.Order);
    }

    [HttpPost("{id:guid}/claim")]
    public async Task<IActionResult> Claim(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await orders.ClaimAsync(id, ct));

    [HttpPost("{id:guid}/release")]
    public async Task<IActionResult> Release(Guid id, [FromBody] ReleaseOpenOrder input, CancellationToken ct)
        => ApiResults.ToOk(await orders.ReleaseAsync(id, input, ct));

    /// <summary>
    /// A missing body becomes a CloseOpenOrder with all three fields null, so a close can be posted
    /// with no payload.
    /// </summary>
    [HttpPost("{id:guid}/close")]
    public async Task<IActionResult> Close(Guid id, [FromBody] CloseOpenOrder? input, CancellationToken ct)
        => ApiResults.ToOk(await orders.CloseAsync(id, input ?? new CloseOpenOrder(null, null, null), ct));

    [HttpPost("{id:guid}/split")]
    public async Task<IActionResult> Split(Guid id, [FromBody] SplitOpenOrder input, CancellationToken ct)
    {
        // A stale split returns only the Source order with the 409, while a fresh split returns
        // the whole result.
        var result = await orders.SplitAsync(id, input, ct);
        if (result.IsFailure) return ApiResults.Problem(result.Error);
        return result.Value.Stale ? StatusCode(StatusCodes.Status409Conflict, result.Value.Source)
                                  : Ok(result.Value);
    }
}
