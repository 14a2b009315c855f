using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Sales;

/// <summary>Settles the booth: returned stock, damaged, cash deposit, commission (ST 3.6).</summary>
public sealed record SettleVanTrip(
    IReadOnlyList<VanTripLineInput> Returned,
    IReadOnlyList<VanTripLineInput> Damaged,
    Guid? DepositAccountId,
    decimal DepositAmount,
    decimal CommissionPercent = 0,
    PayAdjustmentSettlement CommissionSettlement = PayAdjustmentSettlement.WithPayroll,
    string? Note = null,
    VanMissingGoods? MissingGoods = null,
    PayAdjustmentSettlement MissingSettlement = PayAdjustmentSettlement.WithPayroll,
    VanCommissionBasis? CommissionBasis = null);
