/*
 * Immutable records carry a van trip's summary, its per-product quantities and a settlement
 * preview, using the status, missing-goods and commission-basis enums from the sales domain.
 */
namespace BusinessPlatform.Application.Sales;

using BusinessPlatform.Domain.Sales;

/// <summary>
/// A positional record, so two instances are equal when every field matches.
/// </summary>
public sealed record VanTripDto(
    Guid Id,
    string Number,
    DateOnly Date,
    Guid EmployeeId,
    string EmployeeName,
    Guid VanWarehouseId,
    string VanWarehouseName,
    Guid CashAccountId,
    VanTripStatus Status,
    decimal SalesTotal,
    decimal CashDeposited,
    decimal CommissionAmount,
    decimal CashShort);

/// <summary>
/// VariantId is nullable, so a line may carry only a product.
/// </summary>
public sealed record VanTripItemDto(
    Guid ProductId,
    Guid? VariantId,
    string Name,
    string UnitSymbol,
    decimal Loaded,
    decimal Sold,
    decimal InVan);

/// <summary>
/// Missing holds the itemised list, while the other fields are single values beside it.
/// </summary>
public sealed record VanSettlePreviewDto(
    IReadOnlyList<VanMissingItemDto> Missing,
    decimal MissingValue,
    VanMissingGoods MissingGoods,
    decimal Deduction,
    VanCommissionBasis CommissionBasis,
    decimal CommissionBase,
    decimal CommissionPercent,
    decimal CommissionAmount);
