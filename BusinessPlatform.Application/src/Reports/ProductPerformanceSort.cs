namespace BusinessPlatform.Application.Reports;

/// <summary>The column the product performance table is ordered by.</summary>
public enum ProductPerformanceSort
{
    /// <summary>
    /// The stored numbers are explicit, so reordering these members keeps any persisted or
    /// transmitted sort choice stable.
    /// </summary>
    Revenue = 0,
    QtySold = 1,
    Profit = 2,
    MarginPct = 3,
    PurchaseValue = 4,
    StockValue = 5,
}
