using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Marketing;

/// <summary>
/// The server-confirmed half of a marketing conversion.
/// <para>
/// Browser Pixel/GA4 only fires when the browser still has ad blockers, consent
/// and a stable network — exactly the signal quality loss a paid-ads optimiser
/// notices first. This row is written server-side first (signup complete, plan
/// paid, trial extended), so a conversion survives even when the client pixel
/// doesn't. <see cref="EventId"/> is also the deterministic key sent to Meta's
/// CAPI, so if the bootstrap reads the same id off the rendered signup page the
/// two events deduplicate on Meta's side — one conversion, never two.
/// </para>
/// <para>
/// Control-plane (EntityBase, no tenant filter): signup/payment is platform-
/// level, and attribution writes touching tenant-scoped paths would be a
/// cross-tenant leak risk. Admin-readable only.
/// </para>
/// </summary>
public class ConversionEventLog : EntityBase
{
    /// <summary>
    /// Name of the conversion, such as a completed signup or a paid plan.
    /// </summary>
    public string EventName { get; set; }
    /// <summary>
    /// Deterministic id sent to Meta CAPI; the browser must send the same id for the two events to
    /// dedupe.
    /// </summary>
    public string EventId { get; set; }
    /// <summary>
    /// When the conversion happened, which may be earlier than CreatedAtUtc.
    /// </summary>
    public DateTimeOffset OccurredAtUtc { get; set; }
    /// <summary>
    /// When the row was written; defaults to now in UTC.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;

    /// <summary>Null until a signup user exists (the trial-extension path) — the
    /// row is still written so a buyer's later conversion is countable.</summary>
    public Guid? UserId { get; set; }

    /// <summary>
    /// Monetary value of the conversion, in CurrencyCode; null when there is none.
    /// </summary>
    public decimal? Value { get; set; }
    /// <summary>
    /// Currency of Value.
    /// </summary>
    public string? CurrencyCode { get; set; }
    /// <summary>
    /// Extra event properties, as JSON.
    /// </summary>
    public string? PropertiesJson { get; set; }

    /// <summary>True once a browser _fbp/_fbc/GA4 identity (<see cref="MarketingIdentity"/>)
    /// was found for this user — a client-side conversion alone can be
    /// blocked before delivery, and this column is how the admin funnel shows it.</summary>
    public bool MirroredInBrowser { get; set; }

    /// <summary>
    /// Overall delivery state; each destination's own state is held on a ConversionDelivery row.
    /// </summary>
    public ConversionDeliveryStatus Status { get; set; }
    /// <summary>
    /// Delivery attempts made so far.
    /// </summary>
    public int Attempts { get; set; }
    /// <summary>
    /// When delivery succeeded.
    /// </summary>
    public DateTimeOffset? DeliveredAtUtc { get; set; }
    /// <summary>
    /// Text of the last delivery failure.
    /// </summary>
    public string? Error { get; set; }
}
