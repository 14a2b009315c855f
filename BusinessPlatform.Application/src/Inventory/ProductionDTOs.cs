/*
 * Immutable positional records that carry production data as plain values: a summary row with
 * quantity, cost, status and line-count totals, and a detail row per line.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Inventory;

/// <summary>
/// ByProductCount comes last with a default of 0, so positional constructions may omit it and then
/// report zero.
/// </summary>
public sealed record ProductionListItem(
    Guid Id,
    string Number,
    DateOnly Date,
    Guid WarehouseId,
    string Warehouse,
    Guid ProductId,
    string Product,
    string? VariantName,
    string Unit,
    decimal QtyBase,
    decimal IngredientCost,
    decimal OtherCost,
    decimal OutputValue,
    decimal UnitCost,
    DocumentStatus Status,
    int LineCount,
    DateTimeOffset CreatedAtUtc,
    int ByProductCount = 0);

/// <summary>
/// Variant, batch and expiry are nullable, so a line can lack any of them.
/// </summary>
public sealed record ProductionLineDto(
    Guid Id,
    Guid ProductId,
    string Product,
    Guid? VariantId,
    string? VariantName,
    string Unit,
    string? BatchNo,
    DateOnly? ExpiryDate,
    decimal QtyBase,
    decimal UnitCost,
    decimal Value);
