/*
 * Exposes tenant-scoped capital asset HTTP endpoints, each forwarding its request unchanged to the
 * injected fixed-asset service. The summary and list reads return the service value directly with
 * Ok, while writes pass the service result through ApiResults.ToOk to build the response.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Assets;
using BusinessPlatform.Application.Capital;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

// Capital assets: register, depreciation runs and disposal.
// Every action is gated by the `capital_assets` feature and is tenant-scoped.
[ApiController]
[Route("api/assets")]
[RequiresFeature("capital_assets")]
public sealed class AssetsController(IFixedAssetService assets) : TenantControllerBase
{
    [HttpGet("summary")]
    public async Task<IActionResult> Summary(CancellationToken ct) =>
        Ok(await assets.SummaryAsync(ct));

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct) =>
        Ok(await assets.ListAsync(ct));

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateFixedAsset input, CancellationToken ct) =>
        ApiResults.ToOk(await assets.CreateAsync(input, ct));

    /// <summary>
    /// Only the AsOf date is taken from the body; the service decides which assets to depreciate up
    /// to that date.
    /// </summary>
    [HttpPost("depreciation/run")]
    public async Task<IActionResult> RunDepreciation(
        [FromBody] DepreciationRunRequest input, CancellationToken ct) =>
        ApiResults.ToOk(await assets.RunDepreciationAsync(input.AsOf, ct));

    /// <summary>
    /// The guid route constraint means a non-guid id matches no route here instead of reaching the
    /// service.
    /// </summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(
        Guid id, [FromBody] UpdateFixedAsset input, CancellationToken ct) =>
        ApiResults.ToOk(await assets.UpdateAsync(id, input, ct));

    [HttpPost("{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(
        Guid id, [FromBody] CancelRecord input, CancellationToken ct) =>
        ApiResults.ToOk(await assets.CancelAsync(id, input, ct));

    [HttpPost("{id:guid}/dispose")]
    public async Task<IActionResult> Dispose(
        Guid id, [FromBody] DisposeFixedAsset input, CancellationToken ct) =>
        ApiResults.ToOk(await assets.DisposeAsync(id, input, ct));
}

/// <summary>
/// Wraps the as-of date so the depreciation run reads it from a JSON body.
/// </summary>
public sealed record DepreciationRunRequest(DateOnly AsOf);
