using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Inventory;

/// <summary>Production runs: recipe, create and cancel.</summary>
public interface IProductionService
{
    /// <summary>
    /// Paged list of production runs; the page bounds come from the caller's PageRequest.
    /// </summary>
    Task<PagedResult<ProductionListItem>> ListAsync(PageRequest page, CancellationToken ct);
    /// <summary>
    /// One run by id, returned as a Result so a missing id can come back as a failure instead of a
    /// throw.
    /// </summary>
    Task<Result<ProductionDto>> GetAsync(Guid id, CancellationToken ct);

    /// <summary>The FG's (or variant's) latest saved recipe, suggested when bulk-marking done.</summary>
    Task<ProductionRecipeDto> RecipeAsync(Guid productId, Guid? variantId, CancellationToken ct);

    /// <summary>Create a production run. Pass a recipe to consume the raw
    /// materials in the same run; leave them out when they left earlier.</summary>
    Task<Result<ProductionDto>> CreateAsync(CreateProduction input, CancellationToken ct);
    /// <summary>
    /// A reason is required on every cancel so the reversal carries its own explanation.
    /// </summary>
    Task<Result<ProductionDto>> CancelAsync(Guid id, string reason, CancellationToken ct);
}
