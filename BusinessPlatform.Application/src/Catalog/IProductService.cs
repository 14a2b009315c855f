using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Catalog;

/// <summary>Product master CRUD.</summary>
public interface IProductService
{
    /// <summary>
    /// A null categoryId lists products in every category.
    /// </summary>
    Task<PagedResult<ProductDto>> ListAsync(PageRequest page, Guid? categoryId, CancellationToken ct);

    /// <summary>Whole-catalogue totals behind the list page's summary cards — not the one on screen.</summary>
    Task<ProductSummaryDto> SummaryAsync(CancellationToken ct);

    /// <summary>
    /// The actionable sellable items — variants + variant-less products — for flat
    /// search pickers.
    /// </summary>
    Task<IReadOnlyList<ProductPickItem>> ListPickItemsAsync(CancellationToken ct);

    /// <summary>
    /// Every actionable item that carries a minimum-sell floor.
    /// </summary>
    Task<IReadOnlyList<PriceFloorRow>> ListPriceFloorsAsync(CancellationToken ct);

    /// <summary>
    /// Unknown ids come back as a failed Result rather than an exception.
    /// </summary>
    Task<Result<ProductDto>> GetAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// Whether the product's base unit is locked against change.
    /// Drives the Primary-unit affordance in the edit window.
    /// </summary>
    Task<bool> IsBaseUnitLockedAsync(Guid id, CancellationToken ct);

    Task<Result<ProductDto>> CreateAsync(SaveProduct input, CancellationToken ct);

    Task<Result<ProductDto>> UpdateAsync(Guid id, SaveProduct input, CancellationToken ct);

    /// <summary>
    /// A product that is referenced elsewhere may be refused through the Result rather than thrown.
    /// </summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}
