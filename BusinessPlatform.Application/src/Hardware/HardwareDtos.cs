/*
 * Immutable positional records that only carry hardware stock movement and bundle item values;
 * they define no behavior beyond record equality.
 */
namespace BusinessPlatform.Application.Hardware;

/// <summary>
/// OrderId, OrderNumber, Supplier and Note are nullable, so readers must handle a movement that
/// carries none of them.
/// </summary>
public sealed record HardwareStockMovementDto(
    Guid Id,
    string Kind,
    int Quantity,
    decimal UnitCost,
    int StockAfter,
    decimal CostAfter,
    Guid? OrderId,
    long? OrderNumber,
    string? Supplier,
    string? Note,
    DateTimeOffset AtUtc);

public sealed record HardwareBundleItemDto(
    Guid ProductId,
    string Name,
    string? NameBn,
    int Quantity,
    string? Image,
    int StockOnHand);
