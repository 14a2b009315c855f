/*
 * Immutable records pairing monthly history with projected months in one forecast result.
 */
namespace BusinessPlatform.Application.Courier;

public sealed record ForecastMonthDto(string Month, decimal CodCollected, int Delivered);
public sealed record ForecastProjectionDto(string Month, decimal CodProjected, int DeliveredProjected);
/// <summary>
/// Callers may omit Accuracy and Seasonal; they default to 0 and false.
/// </summary>
public sealed record ForecastDto(
    IReadOnlyList<ForecastMonthDto> History,
    IReadOnlyList<ForecastProjectionDto> Projected,
    string Basis,
    double Accuracy = 0,
    bool Seasonal = false);
