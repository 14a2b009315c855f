/*
 * Serves catalog reference data under api/catalog: a read-only search over the platform medicine
 * catalog, plus list, create, update and delete for categories, brands, units, tax codes and
 * warehouses, and a sync of recommended units. Medicine reads go to IMedicineCatalogService and
 * every other action to ICatalogService, with no state kept here. Lists return through Ok, single
 * lookups and writes through ApiResults.ToOk, and deletes through ApiResults.ToNoContent. Unlike
 * the neighbouring controllers, no RequiresFeature attribute sits on the class.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Catalog;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The five list endpoints carry AnyMember with the same reason text, while their create, update
/// and delete siblings carry no attribute of their own.
/// </summary>
[ApiController]
[Route("api/catalog")]
public sealed class CatalogController : TenantControllerBase
{
    /// <summary>
    /// _catalog backs every category, brand, unit, tax and warehouse action; _medicines backs only
    /// the two medicine reads.
    /// </summary>
    private readonly ICatalogService _catalog;
    private readonly IMedicineCatalogService _medicines;

    public CatalogController(ICatalogService catalog, IMedicineCatalogService medicines)
    { _catalog = catalog; _medicines = medicines; }

    /// <summary>
    /// Browse the platform's medicine catalog. No feature gate. <paramref name="q"/> narrows the search.
    /// </summary>
    [HttpGet("medicines")]
    public async Task<IActionResult> Medicines([FromQuery] string? q, [FromQuery] int take = 20, CancellationToken ct = default)
        => Ok(await _medicines.SearchAsync(q, take, ct));

    /// <summary>Fetch one medicine by id.</summary>
    [HttpGet("medicines/{id:guid}")]
    public async Task<IActionResult> Medicine(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await _medicines.GetAsync(id, ct));

    [HttpGet("categories")]
    [AnyMember("reference data (units, brands, categories, taxes, warehouses) every form needs")]
    public async Task<IActionResult> Categories(CancellationToken ct) => Ok(await _catalog.ListCategoriesAsync(ct));

    /// <summary>
    /// Create and update share one SaveCategory body shape; the update takes its target from the
    /// route id, not from the body.
    /// </summary>
    [HttpPost("categories")]
    public async Task<IActionResult> CreateCategory([FromBody] SaveCategory input, CancellationToken ct)
        => ApiResults.ToOk(await _catalog.CreateCategoryAsync(input, ct));

    [HttpPut("categories/{id:guid}")]
    public async Task<IActionResult> UpdateCategory(Guid id, [FromBody] SaveCategory input, CancellationToken ct)
        => ApiResults.ToOk(await _catalog.UpdateCategoryAsync(id, input, ct));

    /// <summary>
    /// Deletes go through ApiResults.ToNoContent instead of ToOk, a pattern repeated for brands,
    /// units, taxes and warehouses.
    /// </summary>
    [HttpDelete("categories/{id:guid}")]
    public async Task<IActionResult> DeleteCategory(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await _catalog.DeleteCategoryAsync(id, ct));

    [HttpGet("brands")]
    [AnyMember("reference data (units, brands, categories, taxes, warehouses) every form needs")]
    public async Task<IActionResult> Brands(CancellationToken ct) => Ok(await _catalog.ListBrandsAsync(ct));

    [HttpPost("brands")]
    public async Task<IActionResult> CreateBrand([FromBody] SaveBrand input, CancellationToken ct)
        => ApiResults.ToOk(await _catalog.CreateBrandAsync(input, ct));

    [HttpPut("brands/{id:guid}")]
    public async Task<IActionResult> UpdateBrand(Guid id, [FromBody] SaveBrand input, CancellationToken ct)
        => ApiResults.ToOk(await _catalog.UpdateBrandAsync(id, input, ct));

    [HttpDelete("brands/{id:guid}")]
    public async Task<IActionResult> DeleteBrand(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await _catalog.DeleteBrandAsync(id, ct));

    /// <summary>
    /// Units are the only reference type with an extra route, sync-recommended, beyond list,
    /// create, update and delete.
    /// </summary>
    [HttpGet("units")]
    [AnyMember("reference data (units, brands, categories, taxes, warehouses) every form needs")]
    public async Task<IActionResult> Units(CancellationToken ct) => Ok(await _catalog.ListUnitsAsync(ct));

    [HttpPost("units")]
    public async Task<IActionResult> CreateUnit([FromBody] SaveUnit input, CancellationToken ct)
        => ApiResults.ToOk(await _catalog.CreateUnitAsync(input, ct));

    [HttpPut("units/{id:guid}")]
    public async Task<IActionResult> UpdateUnit(Guid id, [FromBody] SaveUnit input, CancellationToken ct)
        => ApiResults.ToOk(await _catalog.UpdateUnitAsync(id, input, ct));

    [HttpDelete("units/{id:guid}")]
    public async Task<IActionResult> DeleteUnit(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await _catalog.DeleteUnitAsync(id, ct));

    /// <summary>Syncs the recommended units into this business and returns the resulting unit list.</summary>
    /// <remarks>NOT feature-gated.</remarks>
    [HttpPost("units/sync-recommended")]
    public async Task<IActionResult> SyncRecommendedUnits(CancellationToken ct)
        => ApiResults.ToOk(await _catalog.SyncRecommendedUnitsAsync(ct));

    /// <summary>
    /// Tax endpoints use the route segment taxes but call the service's TaxCode methods with a
    /// SaveTaxCode body.
    /// </summary>
    [HttpGet("taxes")]
    [AnyMember("reference data (units, brands, categories, taxes, warehouses) every form needs")]
    public async Task<IActionResult> Taxes(CancellationToken ct) => Ok(await _catalog.ListTaxCodesAsync(ct));

    [HttpPost("taxes")]
    public async Task<IActionResult> CreateTax([FromBody] SaveTaxCode input, CancellationToken ct)
        => ApiResults.ToOk(await _catalog.CreateTaxCodeAsync(input, ct));

    [HttpPut("taxes/{id:guid}")]
    public async Task<IActionResult> UpdateTax(Guid id, [FromBody] SaveTaxCode input, CancellationToken ct)
        => ApiResults.ToOk(await _catalog.UpdateTaxCodeAsync(id, input, ct));

    [HttpDelete("taxes/{id:guid}")]
    public async Task<IActionResult> DeleteTax(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await _catalog.DeleteTaxCodeAsync(id, ct));

    /// <summary>
    /// Warehouses sit here as reference data beside units and taxes, following the same list, save
    /// and delete shape.
    /// </summary>
    [HttpGet("warehouses")]
    [AnyMember("reference data (units, brands, categories, taxes, warehouses) every form needs")]
    public async Task<IActionResult> Warehouses(CancellationToken ct) => Ok(await _catalog.ListWarehousesAsync(ct));

    [HttpPost("warehouses")]
    public async Task<IActionResult> CreateWarehouse([FromBody] SaveWarehouse input, CancellationToken ct)
        => ApiResults.ToOk(await _catalog.CreateWarehouseAsync(input, ct));

    [HttpPut("warehouses/{id:guid}")]
    public async Task<IActionResult> UpdateWarehouse(Guid id, [FromBody] SaveWarehouse input, CancellationToken ct)
        => ApiResults.ToOk(await _catalog.UpdateWarehouseAsync(id, input, ct));

    [HttpDelete("warehouses/{id:guid}")]
    public async Task<IActionResult> DeleteWarehouse(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await _catalog.DeleteWarehouseAsync(id, ct));
}
