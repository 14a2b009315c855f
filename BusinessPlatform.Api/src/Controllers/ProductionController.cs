/*
 * Exposes production batches over HTTP, for tenants whose subscription has the inventory feature.
 * Each action hands one call to IProductionService and keeps no state of its own. List and Recipe
 * wrap the service's answer in Ok directly, while Get, Create and Cancel pass the service result
 * through ApiResults.ToOk to build the response.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Production — assembling batches from components. Available to a
/// subscription with the inventory feature.
/// </summary>
[ApiController]
[Route("api/inventory/production")]
[RequiresFeature("inventory")]
public sealed class ProductionController : TenantControllerBase
{
    private readonly IProductionService _production;
    public ProductionController(IProductionService production) { _production = production; }

    /// <summary>
    /// Query values go straight into a PageRequest, defaulting to page 1 with 25 rows. The fourth
    /// argument is always null, and from/to limit the listing by date.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] string? sort = null,
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default) =>
        Ok(await _production.ListAsync(new PageRequest(page, pageSize, search, null, sort, from, to), ct));

    // The packaging template a build button loads, so the operator only
    // keys the volume.
    [HttpGet("recipe")]
    public async Task<IActionResult> Recipe([FromQuery] Guid productId, [FromQuery] Guid? variantId, CancellationToken ct) =>
        Ok(await _production.RecipeAsync(productId, variantId, ct));

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await _production.GetAsync(id, ct));

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateProduction input, CancellationToken ct) =>
        ApiResults.ToOk(await _production.CreateAsync(input, ct));

    /// <summary>
    /// The body may be left out: a null input sends a null reason to the service instead of
    /// failing.
    /// </summary>
    [HttpPost("{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id, [FromBody] CancelDocument? input, CancellationToken ct) =>
        ApiResults.ToOk(await _production.CancelAsync(id, input?.Reason, ct));
}
