using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Catalog;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Route("api/products")]
[RequiresFeature("products")]
public sealed class ProductsController : TenantControllerBase
{
    private readonly IProductService _products;
    // The buying price travels in the catalogue response, so editing an
    // item saves its cost too. That makes the EDIT itself a cost-changing
    // act, so a member who may not see cost gets the stored costs kept.
    private readonly CostAccess _cost;
    public ProductsController(IProductService products, CostAccess cost)
    { _products = products; _cost = cost; }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null,
        [FromQuery] Guid? categoryId = null,
        [FromQuery] string? sort = null,
        CancellationToken ct = default) =>
        Ok(await _products.ListAsync(
            new PageRequest(page, pageSize, search, null, sort), categoryId, ct));

    // The Inventory Valuation header: how many items the tenant has, for
    // the value-per-item baseline.
    [HttpGet("summary")]
    public async Task<IActionResult> Summary(CancellationToken ct) =>
        Ok(await _products.SummaryAsync(ct));

    // The picker list a product put-up form opens with.
    [HttpGet("pick")]
    public async Task<IActionResult> PickItems(CancellationToken ct) =>
        Ok(await _products.ListPickItemsAsync(ct));

    // Each product's LOWEST selling price: the floor below which a sell
    // line is "Unprofitable".
    [HttpGet("price-floors")]
    public async Task<IActionResult> PriceFloors(CancellationToken ct) =>
        Ok(await _products.ListPriceFloorsAsync(ct));

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await _products.GetAsync(id, ct));

    /// <summary>Is the product's base unit locked? The answer only drives
    /// the field on the client; the save re-checks on its own.</summary>
    [HttpGet("{id:guid}/unit-lock")]
    public async Task<IActionResult> UnitLock(Guid id, CancellationToken ct) =>
        Ok(new { depostable = await _products.IsBaseUnitLockedAsync(id, ct) });

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveProduct input, CancellationToken ct) =>
        ApiResults.ToOk(await _products.CreateAsync(input, ct));

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] SaveProduct input, CancellationToken ct)
    {
        // A member whose permissions don't allow seeing cost must not be
        // able to overwrite it either: the product's cost and each saved
        // variant's cost are kept as stored, and a variant being added
        // starts without a cost and with a zero opening cost.
        if (!await _cost.CanSeeAsync(ct))
        {
            // The stored product is loaded only for members without cost rights, because only they
            // need the stored costs put back.
            var existing = await _products.GetAsync(id, ct);
            // If the product can't be read (for example not found), that failure is returned
            // before any save is attempted.
            if (!existing.IsSuccess) return ApiResults.ToOk(existing);

            // Variants are keyed by id to their stored override. A null list counts as none, so
            // every incoming variant keeps a null cost.
            var stored = (existing.Value.Variants ?? Array.Empty<ProductVariantDto>())
                .ToDictionary(v => v.Id, v => v.CostPriceOverride);
            // Only cost fields are replaced. Every other edit from a no-cost member still goes
            // through. A null Variants list stays null.
            input = input with
            {
                CostPrice = existing.Value.CostPrice,
                Variants = input.Variants?
                    .Select(v =>
                    {
                        // Stays null when the variant is new or its id isn't stored, so a made-up
                        // id can't carry a cost in.
                        decimal? kept = null;
                        // A matched variant gets its stored override back, which may itself be
                        // null.
                        if (v.Id is Guid variantId && stored.TryGetValue(variantId, out var cost)) kept = cost;
                        // A new variant (no id) has its opening cost forced to 0; a saved variant
                        // keeps the opening cost it was sent with.
                        return v with
                        {
                            CostPriceOverride = kept,
                            OpeningUnitCost = v.Id is null ? 0m : v.OpeningUnitCost
                        };
                    })
                    .ToList()
            };
        }
        // By this point a no-cost member's input holds only stored or empty costs.
        return ApiResults.ToOk(await _products.UpdateAsync(id, input, ct));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct) =>
        ApiResults.ToNoContent(await _products.DeleteAsync(id, ct));
}
