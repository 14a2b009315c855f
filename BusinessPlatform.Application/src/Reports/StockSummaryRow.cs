namespace BusinessPlatform.Application.Reports;

/// <summary>
/// A product row of the stock report: the on-hand balance with its average cost and stock
/// value, per product or per variant, together with the reorder level and the expiry, batch
/// and date details of the stock.
/// </summary>
public sealed record StockSummaryRow(
    Guid ProductId,
    string Product,
    string? Sku,
    Guid? VariantId,
    string? VariantName,
    string? ImageUrl,
    decimal QtyOnHand,
    decimal AvgCost,
    decimal StockValue,
    decimal ReorderLevel,
    DateOnly? NearestExpiry = null,
    int BatchCount = 0,
    string? BatchNo = null,
    int DateCount = 0,
    DateOnly? NextSellableExpiry = null,
    decimal ExpiredQty = 0);
