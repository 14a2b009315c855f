/*
 * Defines immutable record types for hardware cart checkout: the order request, the placed-order
 * result and per-line order details.
 */
using BusinessPlatform.Application.Desktop;

namespace BusinessPlatform.Application.Hardware;

/// <summary>
/// Tracking defaults to null, so callers may omit it; IdempotencyKey, MethodId, TrxId and
/// SenderNumber are nullable.
/// </summary>
public sealed record HardwareOrderInput(Guid? IdempotencyKey, List<HardwareCartLine> Lines,
    string CustomerName, string CustomerPhone, string? CustomerEmail, string Address, string District,
    string? DeliveryZone, string? Note, string PaymentOption, string? MethodId, string? TrxId, string? SenderNumber,
    DesktopOrderTracking? Tracking = null);
public sealed record HardwareOrderPlacedDto(Guid Id, long Number, string LookupCode, string Status,
    decimal Total, decimal AdvanceDue, decimal BalanceOnDelivery);

/// <summary>
/// ProductId and BundleId are both nullable, and CostTotal defaults to null when not supplied.
/// </summary>
public sealed record HardwareOrderLineDto(Guid Id, string Kind, Guid? ProductId, Guid? BundleId,
    string Name, string? NameBn, decimal UnitPrice, int Quantity, decimal LineTotal,
    string? SoftwareKind, string? PlanCode, string? PlanName, string? BillingCycle, decimal? CostTotal = null);
