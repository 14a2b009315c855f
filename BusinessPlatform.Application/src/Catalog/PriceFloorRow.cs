namespace BusinessPlatform.Application.Catalog;

/// <summary>One row of the floor snapshot: the floor per product / variant / warehouse, plus
/// that product's own returnable-container credit. Keeping <c>ContainerFloorCredit</c> per
/// product means each variant's credit comes from its own row rather than a flat value.</summary>
public sealed record PriceFloorRow(
    Guid ProductId, Guid? VariantId, Guid? WarehouseId, decimal Floor, decimal ContainerFloorCredit);
