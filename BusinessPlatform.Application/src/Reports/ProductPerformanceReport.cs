namespace BusinessPlatform.Application.Reports;

/// <summary>
/// Per-product (and optionally per-variant) performance over a date range,
/// with revenue/cost/profit totals.
/// </summary>
public sealed record ProductPerformanceReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<ProductPerformanceRow> Rows,
    decimal TotalQty,
    decimal TotalRevenue,
    decimal TotalCogs,
    decimal TotalProfit,
    decimal TotalPurchaseValue = 0m,
    decimal TotalStockValue = 0m,
    ProductPerformanceSort SortBy = ProductPerformanceSort.Revenue);
