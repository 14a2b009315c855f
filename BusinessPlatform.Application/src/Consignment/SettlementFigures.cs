/*
 * Groups settlement amounts and quantities into immutable records, with each charge carried as a
 * SettlementChargeDto inside SettlementFigures.
 */
using System.Collections.Generic;

namespace BusinessPlatform.Application.Consignment;

/// <summary>
/// Amount is required but RatePerUnit may be null, so a charge can have an amount without a
/// per-unit rate.
/// </summary>
public sealed record SettlementChargeDto(string Label, bool KeptByArat, decimal? RatePerUnit, decimal Amount);

public sealed record SettlementFigures(decimal GrossSales, decimal QtySold, decimal CommissionPercent,
    decimal? CommissionPerUnit, decimal CommissionAmount, IReadOnlyList<SettlementChargeDto> Charges,
    decimal ChargesKept, decimal ChargesPaidOn, decimal AdvanceOutstanding, decimal AdvanceApplied,
    decimal NetPayable, decimal QtyReturned, decimal QtyWasted);
