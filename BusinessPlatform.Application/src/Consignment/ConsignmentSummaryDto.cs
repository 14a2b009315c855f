namespace BusinessPlatform.Application.Consignment;

/// <summary>Totals of the consignment business at a glance.</summary>
public sealed record ConsignmentSummaryDto(
    decimal SoldForOthers,
    int OpenLots,
    decimal OwedToConsignors,
    decimal AdvanceOutstanding,
    decimal CommissionEarned);
