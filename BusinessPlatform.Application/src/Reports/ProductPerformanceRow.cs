namespace BusinessPlatform.Application.Reports;

/// <summary>
/// One product + (optional) variant's revenue, cost, profit and margin over the
/// requested range.
/// </summary>
public sealed record ProductPerformanceRow(
    Guid ProductId,
    string Product,
    string Sku,
    decimal QtySold,
    decimal Revenue,
    decimal Cogs,
    decimal Profit,
    decimal MarginPct,
    Guid? VariantId = null,
    string? VariantName = null,
    decimal QtyPurchased = 0m,
    decimal PurchaseValue = 0m,
    decimal PurchaseSharePct = 0m,
    decimal StockQty = 0m,
    decimal StockValue = 0m,
    decimal StockSharePct = 0m);
