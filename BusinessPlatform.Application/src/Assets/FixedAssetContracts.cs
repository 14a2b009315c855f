/*
 * Immutable records carry the input for editing or disposing a fixed asset, and the shape in which
 * an asset is returned to callers.
 */
using BusinessPlatform.Domain.Enums;
namespace BusinessPlatform.Application.Assets;

public sealed record UpdateFixedAsset(string Name, FixedAssetCategory Category, DateOnly PurchaseDate,
    decimal Cost, decimal SalvageValue, int UsefulLifeMonths, Guid? FinancialAccountId, string? Note);

public sealed record DisposeFixedAsset(DateOnly Date, decimal Proceeds, Guid? FinancialAccountId, string? Note);

/// <summary>
/// The disposal fields are nullable, and CancelReason defaults to null, so positional construction
/// may leave it out.
/// </summary>
public sealed record FixedAssetDto(
    Guid Id, string Number, string Name, FixedAssetCategory Category, DateOnly PurchaseDate,
    decimal Cost, decimal SalvageValue, int UsefulLifeMonths,
    decimal AccumulatedDepreciation, decimal NetBookValue, decimal MonthlyDepreciation,
    FixedAssetStatus Status, DateOnly? DisposalDate, decimal? DisposalProceeds, decimal? DisposalGainLoss, string? Note,
    string? CancelReason = null);
