/*
 * Exposes the van-trip lifecycle over HTTP: a trip is started, optionally topped up, previewed and
 * then settled, or cancelled, with each later step addressed by the trip id that starting it
 * returns. Every action hands its arguments straight to the injected trip service, which holds all
 * the stock rules, and `ApiResults` turns each service result into the HTTP response.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>"ออกรถ" — workshop-to-van stock-out. A morning trip moves stock from the tenant's own
/// Main warehouse onto the mobile van; top-ups move more mid-route; the end-of-day settlement books
/// just the sales out of the van. Every route is tenant-scoped via the caller's JWT.</summary>
[ApiController]
[Route("api/van-trips")]
[RequiresFeature("inventory")]
public sealed class VanTripsController : TenantControllerBase
{
    private readonly IVanTripService _trips;
    public VanTripsController(IVanTripService trips) => _trips = trips;

    /// <summary>
    /// Only paging and the from/to date range reach the service; the search, filter and third
    /// `PageRequest` slots are passed as null, so this list cannot be text-searched.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _trips.ListAsync(new PageRequest(page, pageSize, null, null, null, from, to), ct));

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await _trips.GetAsync(id, ct));

    [HttpPost]
    public async Task<IActionResult> Start([FromBody] StartVanTrip input, CancellationToken ct)
        => ApiResults.ToOk(await _trips.StartAsync(input, ct));

    [HttpPost("{id:guid}/top-up")]
    public async Task<IActionResult> TopUp(Guid id, [FromBody] IReadOnlyList<VanTripLineInput> lines, CancellationToken ct)
        => ApiResults.ToOk(await _trips.TopUpAsync(id, lines, ct));

    /// <summary>
    /// This takes the same `SettleVanTrip` body as `Settle`, so a client can preview a settlement
    /// and then commit it by sending the identical input.
    /// </summary>
    [HttpPost("{id:guid}/settle-preview")]
    public async Task<IActionResult> SettlePreview(Guid id, [FromBody] SettleVanTrip input, CancellationToken ct)
        => ApiResults.ToOk(await _trips.PreviewSettleAsync(id, input, ct));

    [HttpPost("{id:guid}/settle")]
    public async Task<IActionResult> Settle(Guid id, [FromBody] SettleVanTrip input, CancellationToken ct)
        => ApiResults.ToOk(await _trips.SettleAsync(id, input, ct));

    /// <summary>
    /// On success this returns an empty no-content response rather than a trip body.
    /// </summary>
    [HttpPost("{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await _trips.CancelAsync(id, ct));
}
