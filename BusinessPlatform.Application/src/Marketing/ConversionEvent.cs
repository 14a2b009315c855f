namespace BusinessPlatform.Application.Marketing;

/// <summary>A server-side conversion event awaiting best-effort delivery
/// to upstream telemetry destinations. The unit that flows into every
/// destination (fan-out).
///
/// Canonical event names are <c>Purchase</c>,
/// <c>CompleteRegistration</c>, <c>InitiateCheckout</c> and
/// <c>AddPaymentInfo</c>. Lifecycle events use their own
/// names; see <see cref="ConversionEvents"/>.</summary>
public sealed record ConversionEvent(
    string EventName,
    string EventId,
    DateTimeOffset OccurredAtUtc,
    ConversionSubject Subject,
    decimal? Value = null,
    string? CurrencyCode = null,
    IReadOnlyDictionary<string, string>? Properties = null,
    bool MirroredInBrowser = false);
