/*
 * Bundles the input for creating a fixed asset, including cost, salvage value and useful life in
 * months.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Assets;

public sealed record CreateFixedAsset(
    string Name, FixedAssetCategory Category, DateOnly PurchaseDate,
    decimal Cost, decimal SalvageValue, int UsefulLifeMonths,
    Guid? FinancialAccountId, string? Note);
