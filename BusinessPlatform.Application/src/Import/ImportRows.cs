namespace BusinessPlatform.Application.Import;

/// <summary>One parsed row of a catalog import sheet.</summary>
public sealed record ImportItemRow(
    string Name,
    string? Sku = null,
    string? Category = null,
    string? Unit = null,
    decimal? SalePrice = null,
    decimal? MrpPrice = null,
    decimal? WholesalePrice = null,
    decimal? CostPrice = null,
    decimal? OpeningStock = null,
    decimal? ReorderLevel = null,
    string? Description = null,
    string? Brand = null,
    string? Variant = null,
    string? SubUnit = null,
    decimal? SubUnitsPerUnit = null,
    decimal? MinSellPrice = null,
    string? BatchNo = null,
    DateOnly? ExpiryDate = null,
    string? Warehouse = null,
    decimal? SubUnitPrice = null,
    string? Fits = null);

/// <summary>One line of a combo-pack import — the <c>Combo</c> part rides along on every row;
/// <see cref="Sku"/> / <see cref="Category"/> / <see cref="SalePrice"/> belong to the combo itself.</summary>
public sealed record ImportComboRow(
    string Combo,
    string Item,
    decimal Qty,
    string? Variant = null,
    decimal? SalePrice = null,
    string? Sku = null,
    string? Category = null);

/// <summary>A per-row problem reported back to the importer.</summary>
public sealed record ImportRowError(int Row, string Message);
