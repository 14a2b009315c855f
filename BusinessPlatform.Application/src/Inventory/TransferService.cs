using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Inventory;

/// <summary>
/// Request to move stock between two warehouses; each line is a TransferLineInput, and Note and
/// ClientRef may be omitted and default to null.
/// </summary>
public sealed record CreateTransfer(
    Guid FromWarehouseId,
    Guid ToWarehouseId,
    DateOnly Date,
    IReadOnlyList<TransferLineInput> Lines,
    string? Note = null,
    Guid? ClientRef = null);

/// <summary>
/// LineCount carries how many lines the transfer has, so a summary can show its size without
/// loading the lines.
/// </summary>
public sealed record TransferDto(Guid Id, string Number, Guid FromWarehouseId, Guid ToWarehouseId, DateOnly Date, TransferStatus Status, int LineCount);

/// <summary>List row: includes the total value (sum of qty*unitCost) so a partial/received
/// transfer still shows its value — and ReceivedValue = the value that actually landed at the destination
/// (receivedQty × that line's unit cost). Their gap is the outstanding in-transit value.</summary>
public sealed record TransferListItem(Guid Id, string Number, Guid FromWarehouseId, Guid ToWarehouseId, DateOnly Date, TransferStatus Status, decimal Value = 0m, decimal ReceivedValue = 0m);

/// <summary>One transfer line, with the product/variant names resolved for display.</summary>
public sealed record TransferLineDto(Guid Id, Guid ProductId, Guid? VariantId, string ProductName, string? VariantName, string? BatchNo, decimal QtyBase, decimal UnitCost, decimal ReceivedQtyBase, decimal DamagedQtyBase, string UnitSymbol);
