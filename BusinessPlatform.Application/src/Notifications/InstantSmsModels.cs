/*
 * Two records carry instant SMS settings: one reports per-event toggles, custom and default bodies
 * and seven-day figures, the other carries the values to save.
 */
namespace BusinessPlatform.Application.Notifications;

/// <summary>
/// The order-ready members come last with defaults, so callers can omit them.
/// </summary>
public sealed record InstantSmsRuleDto(
    bool SaleEnabled,
    bool BookingEnabled,
    bool PaymentEnabled,
    string? Language,
    string? SaleBody,
    string? BookingBody,
    string? PaymentBody,
    string DefaultSaleBody,
    string DefaultBookingBody,
    string DefaultPaymentBody,
    int Sent7d,
    int Failed7d,
    int Credits7d,
    string? LastError,
    DateTimeOffset? LastErrorAtUtc,
    bool OrderReadyEnabled = false,
    string? OrderReadyBody = null,
    string DefaultOrderReadyBody = "");

/// <summary>
/// OrderReadyEnabled is a nullable bool defaulting to null, so an omitted value stays distinct from
/// false.
/// </summary>
public sealed record SaveInstantSmsRule(
    bool SaleEnabled,
    bool BookingEnabled,
    bool PaymentEnabled,
    string? Language,
    string? SaleBody,
    string? BookingBody,
    string? PaymentBody,
    bool? OrderReadyEnabled = null,
    string? OrderReadyBody = null);
