namespace BusinessPlatform.Application.Consignment;

/// <summary>One line of a <see cref="ReceiveLot"/>. <see cref="VariantId"/> is
/// optional so simple single-variant products can skip the variant step.</summary>
public sealed record ReceiveLotLine(
    Guid ProductId,
    Guid? VariantId,
    decimal Qty,
    string? Note = null);

/// <summary>
/// The input the receive wizard posts at the end.
/// </summary>
public sealed record ReceiveLot(
    Guid ConsignorPartyId,
    DateOnly Date,
    IReadOnlyList<ReceiveLotLine> Lines,
    Guid? WarehouseId = null,
    decimal? CommissionPercent = null,
    decimal? CommissionPerUnit = null,
    string? Note = null,
    Guid? ClientRef = null);
