using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Consignment;

/// <summary>A consignment settlement (Βεβαίωση Εμπορευμάτων Εκποστής / εντολή πληρωμής).</summary>
public sealed record SettlementDto(Guid Id, string Number, Guid ConsignmentLotId, string LotNumber,
                                   Guid ConsignorPartyId, string ConsignorName, DateOnly Date,
                                   DocumentStatus Status, SettlementFigures Figures, string PaidOnAccountName, string Note,
                                   IReadOnlyList<LotSaleDto> Sales, IReadOnlyList<LotLineDto> Lines);

/// <summary>Settlement-list row.</summary>
public sealed record SettlementListItem(Guid Id, string Number, string LotNumber, string ConsignorName, DateOnly Date,
                                        DocumentStatus Status, decimal GrossSales, decimal CommissionAmount, decimal NetPayable);

/// <summary>Record a consignor advance. Without <see cref="StorageLotId"/>, a client balance advance; with it,
/// an advance against that lot.</summary>
public sealed record RecordAdvance(Guid ConsignorPartyId, DateOnly Date, decimal Amount,
                                   Guid? FinancialAccountId = null, string? Note = null, Guid? ClientRef = null,
                                   Guid? StorageLotId = null);
