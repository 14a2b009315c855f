namespace BusinessPlatform.Application.Sync;

/// <summary>
/// Wire shape for an Upsert.ProductVariant push from a device. PriceOverride is nullable
/// — null means the variant inherits the product's price band.
/// </summary>
public sealed record SyncProductVariant(
    Guid Id,
    Guid ProductId,
    string Sku,
    string VariantName,
    decimal? PriceOverride,
    bool IsActive,
    bool IsDeleted,
    decimal? MrpOverride = null,
    decimal? WholesalePriceOverride = null,
    decimal? CostPriceOverride = null,
    decimal? ReorderLevelOverride = null,
    decimal? SecondaryPriceOverride = null);
