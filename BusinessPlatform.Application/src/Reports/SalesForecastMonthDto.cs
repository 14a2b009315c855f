namespace BusinessPlatform.Application.Reports;

/// <summary>
/// One calendar month of historical sales data, used by the Sales Forecast
/// report.
/// </summary>
public sealed record SalesForecastMonthDto(
    string Month,
    decimal Sales,
    int Orders);
