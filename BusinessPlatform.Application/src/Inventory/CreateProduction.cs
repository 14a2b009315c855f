/*
 * Immutable positional record that bundles the inputs for one production request into a single
 * value.
 */
namespace BusinessPlatform.Application.Inventory;

/// <summary>
/// Parameters from BatchNo onward carry defaults, so callers can omit them.
/// </summary>
public sealed record CreateProduction(
    Guid? WarehouseId,
    DateOnly Date,
    Guid ProductId,
    Guid? VariantId,
    decimal QtyBase,
    IReadOnlyList<ProductionLineInput> Lines,
    string? BatchNo = null,
    DateOnly? ExpiryDate = null,
    IReadOnlyList<ProductionCostInput>? OtherCosts = null,
    Guid? OtherCostAccountId = null,
    string? Note = null,
    Guid? ClientRef = null,
    IReadOnlyList<ProductionByProductInput>? ByProducts = null,
    bool OwnProduce = false);
