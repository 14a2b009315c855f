namespace BusinessPlatform.Application.Reports;

/// <summary>Sales forecast: monthly history plus projected months.</summary>
public sealed record SalesForecastDto(
    IReadOnlyList<SalesForecastMonthDto> History,
    IReadOnlyList<SalesForecastProjectionDto> Projected,
    string Basis,
    double Accuracy = 0,
    bool Seasonal = false);
