namespace BusinessPlatform.Application.Sync;

/// <summary>
/// Stock-balance row for one
/// <c>(ProductId, VariantId, WarehouseId, BatchNo, ExpiryDate)</c> bucket,
/// carrying its on-hand quantity in <see cref="QtyBase"/>.
/// </summary>
/// <remarks>
/// <see cref="ReceivedOn"/> is optional.
/// </remarks>
public sealed record SyncStockBalance(
    Guid Id,
    Guid ProductId,
    Guid? VariantId,
    Guid WarehouseId,
    string BatchNo,
    DateOnly? ExpiryDate,
    decimal QtyBase,
    DateOnly? ReceivedOn = null);
