namespace BusinessPlatform.Application.Catalog;

/// <summary>
/// Output shape for one packaging unit; SalePrice is null when the packaging carries no sale price.
/// </summary>
public sealed record PackUnitDto(Guid UnitId, string Symbol, decimal PerBase, decimal? SalePrice);

/// <summary>
/// Input for (re)configuring a product's packaging.
/// </summary>
public sealed record PackUnitInput(Guid UnitId, decimal PerBase, decimal? SalePrice = null);

/// <summary>
/// Input for adding a price to a packaging.
/// </summary>
public sealed record PackPriceInput(Guid UnitId, decimal Price);
