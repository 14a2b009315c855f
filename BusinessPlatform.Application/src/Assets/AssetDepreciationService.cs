namespace BusinessPlatform.Application.Assets;

/// <summary>Totals for the assets that are still active.</summary>
public sealed record AssetSummaryDto(
    int ActiveCount,
    decimal TotalCost,
    decimal TotalAccumulatedDepreciation,
    decimal TotalNetBookValue);

/// <summary>Result of posting a depreciation run.</summary>
public sealed record DepreciationRunResultDto(
    int AssetsAffected,
    decimal TotalDepreciation,
    DateOnly AsOf);
