/*
 * Immutable records describe stock issued for combo product components: one per component with
 * unit cost, the other adding batch, receipt and expiry dates.
 */
namespace BusinessPlatform.Infrastructure.Services;

internal sealed record ComboIssue(
    Guid LineId,
    int LineNo,
    Guid ComboProductId,
    Guid ProductId,
    Guid? VariantId,
    decimal Qty,
    decimal UnitCost);

/// <summary>
/// Unlike ComboIssue, this record has no LineNo and carries Cost rather than UnitCost.
/// </summary>
internal sealed record ComboLotIssue(
    Guid LineId,
    Guid ComboProductId,
    Guid ProductId,
    Guid? VariantId,
    string BatchNo,
    DateOnly ReceivedOn,
    DateOnly? ExpiryDate,
    decimal Qty,
    decimal Cost);
