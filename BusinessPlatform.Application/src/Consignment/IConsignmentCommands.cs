using BusinessPlatform.Domain.Consignment;

namespace BusinessPlatform.Application.Consignment;

/// <summary>A consignment lot as one aggregate: the header, its repeating lines, the sales under it, and the
/// computed balance.</summary>
public sealed record LotDto(
    Guid Id,
    string Number,
    Guid ConsignorPartyId,
    string ConsignorName,
    Guid WarehouseId,
    DateOnly Date,
    ConsignmentLotStatus Status,
    decimal CommissionPercent,
    decimal? CommissionPerUnit,
    string? Note,
    IReadOnlyList<LotLineDto> Lines,
    IReadOnlyList<LotSaleDto> Sales,
    decimal GrossSales,
    decimal Received,
    decimal Sold,
    decimal Remaining,
    decimal AdvanceOutstanding,
    SettlementSummary? Settlement);

/// <summary>The settlement created by closing a lot. Number is nullable: it exists once the backend allocates it.</summary>
public sealed record SettlementSummary(Guid Id, string? Number, DateOnly Date, decimal NetPayable);

/// <summary>One charge row at close: either a rate per unit or a fixed amount, and whether the agency keeps it.</summary>
public sealed record SettleLotCharge(string Label, bool KeptByArat, decimal? RatePerUnit = null, decimal? Amount = null);

/// <summary>How much of one lot line comes back, and how much of it is wasted, at settle.</summary>
public sealed record SettleLotDisposition(Guid LotLineId, decimal ReturnedQty, decimal WastedQty);
