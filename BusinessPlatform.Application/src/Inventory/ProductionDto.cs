/*
 * Immutable read model of a production document: what was made, where, how much, its batch, cost
 * figures, status and cancellation details, plus ingredient lines and optional by-products.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Inventory;

/// <summary>
/// The last three parameters have defaults, so callers may omit them and get no by-products, no
/// yield and OwnProduce false.
/// </summary>
public sealed record ProductionDto(
    Guid Id, string Number, DateOnly Date,
    Guid WarehouseId, string Warehouse,
    Guid ProductId, string Product,
    Guid? VariantId, string? VariantName,
    string Unit, decimal QtyBase,
    string? BatchNo, DateOnly? ExpiryDate,
    decimal IngredientCost, decimal OtherCost, decimal OutputValue, decimal UnitCost,
    IReadOnlyList<ProductionCostInput> OtherCosts,
    Guid? OtherCostAccountId, string? OtherCostAccountName,
    DocumentStatus Status, string? Note, string? CancelNote,
    DateTimeOffset CreatedAtUtc, DateTimeOffset? CancelledAtUtc,
    IReadOnlyList<ProductionLineDto> Lines, bool CanCancel,
    IReadOnlyList<ProductionOutputDto>? ByProducts = null,
    decimal? YieldPercent = null,
    bool OwnProduce = false);
