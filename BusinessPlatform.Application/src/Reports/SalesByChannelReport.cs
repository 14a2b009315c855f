namespace BusinessPlatform.Application.Reports;

/// <summary>Sales and commission broken down by sales channel over a date range.</summary>
public sealed record SalesByChannelReport(DateOnly From, DateOnly To,
    IReadOnlyList<SalesChannelRow> Rows, int TotalOrders, decimal TotalSales,
    decimal OnlineSales, decimal OfflineSales, decimal TotalCommission = 0, decimal TotalNet = 0);
