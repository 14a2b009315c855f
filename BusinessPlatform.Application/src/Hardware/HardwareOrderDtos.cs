namespace BusinessPlatform.Application.Hardware;

/// <summary>A serial a product needs on a placed order (product, name, units, warranty).</summary>
public sealed record HardwareSerialNeedDto(
    Guid ProductId,
    string Name,
    int Units,
    int WarrantyMonths);

/// <summary>The full order for the admin.</summary>
public sealed record HardwareOrderViewDto(
    Guid Id,
    long Number,
    string Status,
    string CustomerName,
    string MaskedPhone,
    string Address,
    string District,
    string PaymentOption,
    decimal Subtotal,
    decimal DeliveryCharge,
    decimal Total,
    decimal AdvanceDue,
    decimal BalanceOnDelivery,
    string CurrencyCode,
    string PayMethodLabel,
    string TrxId,
    DateTimeOffset SubmittedAtUtc,
    string? CloseReason,
    string? ShippingNote,
    IReadOnlyList<HardwareOrderLineDto> Lines);

/// <summary>
/// Counts of orders in each state, plus revenue from delivered orders only. Cancelled and rejected
/// orders add to their own counts but never to DeliveredRevenue, so the revenue figure stays
/// separate from the total order count.
/// </summary>
public sealed record HardwareOrderSummaryDto(
    int Pending,
    int Confirmed,
    int Shipped,
    int Delivered,
    int Cancelled,
    int Rejected,
    decimal DeliveredRevenue);

/// <summary>A rejection reason, if the admin wants one.</summary>
public sealed record CloseHardwareOrderInput(string? Reason);
