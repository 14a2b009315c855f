using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Catalog;

/// <summary>Reference masters: categories, brands, measurement units, tax codes, warehouses.</summary>
public interface ICatalogService
{
    // Categories
    Task<IReadOnlyList<CategoryDto>> ListCategoriesAsync(CancellationToken ct);
    /// <summary>
    /// Categories, brands, units, tax codes and warehouses all follow the same list, create, update
    /// and delete pattern.
    /// </summary>
    Task<Result<CategoryDto>> CreateCategoryAsync(SaveCategory input, CancellationToken ct);
    Task<Result<CategoryDto>> UpdateCategoryAsync(Guid id, SaveCategory input, CancellationToken ct);
    /// <summary>
    /// Deleting a master that products still use may be refused through the Result rather than
    /// thrown.
    /// </summary>
    Task<Result> DeleteCategoryAsync(Guid id, CancellationToken ct);

    // Brands
    Task<IReadOnlyList<BrandDto>> ListBrandsAsync(CancellationToken ct);
    Task<Result<BrandDto>> CreateBrandAsync(SaveBrand input, CancellationToken ct);
    Task<Result<BrandDto>> UpdateBrandAsync(Guid id, SaveBrand input, CancellationToken ct);
    Task<Result> DeleteBrandAsync(Guid id, CancellationToken ct);

    // Units
    Task<IReadOnlyList<UnitDto>> ListUnitsAsync(CancellationToken ct);
    Task<Result<UnitDto>> CreateUnitAsync(SaveUnit input, CancellationToken ct);
    Task<Result<UnitDto>> UpdateUnitAsync(Guid id, SaveUnit input, CancellationToken ct);
    /// <summary>
    /// A unit deleted here may be put back by the next recommended-unit sync if its code is on the
    /// recommended list.
    /// </summary>
    Task<Result> DeleteUnitAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// Create every recommended unit that isn't already there, by code. A unit the
    /// retailer edited or invented is matched by its code and left alone. Idempotent.
    /// </summary>
    Task<Result<IReadOnlyList<UnitDto>>> SyncRecommendedUnitsAsync(CancellationToken ct);

    // Tax codes
    Task<IReadOnlyList<TaxCodeDto>> ListTaxCodesAsync(CancellationToken ct);
    Task<Result<TaxCodeDto>> CreateTaxCodeAsync(SaveTaxCode input, CancellationToken ct);
    Task<Result<TaxCodeDto>> UpdateTaxCodeAsync(Guid id, SaveTaxCode input, CancellationToken ct);
    /// <summary>
    /// Tax codes are reference data only, so a change affects the documents that use them later.
    /// </summary>
    Task<Result> DeleteTaxCodeAsync(Guid id, CancellationToken ct);

    // Warehouses
    Task<IReadOnlyList<WarehouseDto>> ListWarehousesAsync(CancellationToken ct);
    Task<Result<WarehouseDto>> CreateWarehouseAsync(SaveWarehouse input, CancellationToken ct);
    Task<Result<WarehouseDto>> UpdateWarehouseAsync(Guid id, SaveWarehouse input, CancellationToken ct);
    /// <summary>
    /// Warehouses can also be given a branch through IBranchService.AssignWarehouseAsync.
    /// </summary>
    Task<Result> DeleteWarehouseAsync(Guid id, CancellationToken ct);
}
