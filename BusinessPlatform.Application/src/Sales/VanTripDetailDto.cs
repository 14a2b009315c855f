/*
 * Holds a van trip's full detail as one immutable record: the trip, its item lines, sales and cash
 * totals, bill count and commission percent.
 */
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// The last four parameters default to zero or null, so callers may omit the missing-goods and
/// commission-basis figures.
/// </summary>
public sealed record VanTripDetailDto(
    VanTripDto Trip,
    IReadOnlyList<VanTripItemDto> Items,
    decimal SalesTotal,
    decimal CashCollected,
    int BillCount,
    decimal CashInHand,
    decimal CommissionPercent,
    string? Note,
    decimal MissingValue = 0m,
    VanMissingGoods? MissingMode = null,
    decimal CommissionBase = 0m,
    VanCommissionBasis? CommissionBasis = null);
