using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Sales;

/// <summary>Phase V9.4 — line item on a courier label sheet (flattened across sales).</summary>
public sealed record CourierLabelItemDto(string Name, decimal Qty);

/// <summary>
/// Phase V9.4 — one row on the courier-label / consignment sheet:
/// to-address + items + COD + courier + consignment + branch, one per printed label.
/// </summary>
public sealed record CourierLabelRowDto(
    Guid Id,
    string Number,
    DateOnly Date,
    string? PartyName,
    string? Phone,
    string? Address,
    string? City,
    decimal CodAmount,
    decimal GrandTotal,
    int ItemCount,
    IReadOnlyList<CourierLabelItemDto> Items,
    string? Note,
    string? BranchName,
    string? BranchAddress,
    string? BranchPhone,
    bool MultiBranch,
    string? Courier,
    string? ConsignmentNo,
    string? TrackingCode,
    string? TrackingUrl = null);
