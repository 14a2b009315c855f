namespace BusinessPlatform.Application.Reports;

/// <summary>
/// One projected future month of sales and orders.
/// </summary>
public sealed record SalesForecastProjectionDto(
    string Month,
    decimal SalesProjected,
    int OrdersProjected);
