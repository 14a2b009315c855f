namespace BusinessPlatform.Application.Inventory;

using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

/// <summary>A transfer's header-level detail, including its lines.</summary>
public sealed record TransferDetailDto(
    Guid Id,
    string Number,
    Guid FromWarehouseId,
    Guid ToWarehouseId,
    DateOnly Date,
    TransferStatus Status,
    string? Note,
    string? CloseNote,
    DateTimeOffset? ClosedAtUtc,
    IReadOnlyList<TransferLineDto> Lines,
    bool CanReceive,
    bool CanCancel);

/// <summary>One received line: how many come in, and how many of those are damaged.</summary>
public sealed record ReceiveTransferLine(Guid LineId, decimal ReceivedQtyBase, decimal DamagedQtyBase = 0m);

/// <summary>
/// The destination-side receipt of a transfer: the received lines and an optional note.
/// </summary>
public sealed record ReceiveTransfer(IReadOnlyList<ReceiveTransferLine> Lines, string? Note = null);
