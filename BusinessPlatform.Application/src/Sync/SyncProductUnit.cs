namespace BusinessPlatform.Application.Sync;

/// <summary>
/// One alternative unit of a product. ConversionToBase scales a quantity in this unit to BaseUnitId
/// of the product.
/// </summary>
public sealed record SyncProductUnit(
    Guid Id,
    Guid ProductId,
    Guid UnitId,
    decimal ConversionToBase,
    bool IsBaseUnit,
    bool IsSaleDefault,
    // Add-only column appended last so existing positional construction stays valid.
    decimal? SalePrice = null);
