namespace BusinessPlatform.Application.Hardware;

/// <summary>A hardware Sales Order — the admin/ops view of a synced checkout.</summary>
public sealed record HardwareOrderDto(
    Guid Id, long Number, string Status,
    string CustomerName, string CustomerPhone, string? CustomerEmail,
    string Address, string? District, bool InsideDhaka, string? Note, string PaymentOption,
    decimal Subtotal, decimal DeliveryCharge, decimal Total, decimal AdvanceDue, decimal BalanceOnDelivery,
    string CurrencyCode, string PayMethodLabel, string? TrxId, string? SenderNumber,
    bool StockTaken, DateTimeOffset SubmittedAtUtc,
    DateTimeOffset? ConfirmedAtUtc, DateTimeOffset? ShippedAtUtc, DateTimeOffset? DeliveredAtUtc, DateTimeOffset? ClosedAtUtc,
    string? CloseReason, string? ShippingNote,
    IReadOnlyList<HardwareOrderLineDto> Lines,
    decimal CostTotal = 0m, decimal? ShippingCost = null, decimal? Profit = null,
    // Assigned units per unit-tracked line (line → unit serials), for display only.
    IReadOnlyDictionary<System.Guid, IReadOnlyList<string>>? Serials = null,
    // Unit-tracked lines still waiting on stock campaign units (so the shipment can be scanned).
    IReadOnlyList<HardwareSerialNeedDto>? SerialNeeds = null);
