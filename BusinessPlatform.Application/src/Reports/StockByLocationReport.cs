namespace BusinessPlatform.Application.Reports;

/// <summary>One location cell of a stock-by-location matrix.</summary>
public sealed record StockLocationCell(Guid WarehouseId, decimal Qty);

/// <summary>
/// A product (or variant) row of the stock-by-location matrix: one quantity cell per
/// location plus a total and a value.
/// </summary>
public sealed record StockByLocationRow(
    Guid ProductId,
    string Product,
    string? Sku,
    Guid? VariantId,
    string? VariantName,
    string? Unit,
    decimal Total,
    decimal Value,
    IReadOnlyList<StockLocationCell> Cells);

/// <summary>
/// The aggregate stock-by-location report: the locations as columns, a row per
/// product/variant holding its quantity split into a cell per location, the row-total qty and
/// value, plus the grand total value.
/// </summary>
public sealed record StockByLocationReport(
    IReadOnlyList<StockLocationTotal> Locations,
    IReadOnlyList<StockByLocationRow> Rows,
    decimal TotalValue);
