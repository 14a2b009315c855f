namespace BusinessPlatform.Application.Catalog;

/// <summary>A product variant row. Attributes travel as a JSON object string.</summary>
public sealed record ProductVariantDto(
    Guid Id,
    string Sku,
    string VariantName,
    string AttributesJson,
    decimal? PriceOverride,
    bool IsActive,
    decimal? MrpOverride = null,
    decimal? WholesalePriceOverride = null,
    decimal? CostPriceOverride = null,
    decimal? ReorderLevelOverride = null,
    decimal? SecondaryPriceOverride = null);
