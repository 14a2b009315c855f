using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Marketing;

/// <summary>
/// One outbound attempt of a <see cref="ConversionEventLog"/> to one destination
/// (Meta CAPI or GA4 Measurement Protocol). Child row rather than overwriting the
/// log's own status, so it is clear which destination a status refers to — and
/// so adding a third destination later is a new row, not another column.
/// </summary>
public enum ConversionDeliveryStatus
{
    /// <summary>
    /// Created and not yet dispatched.
    /// </summary>
    Pending,
    /// <summary>
    /// The destination accepted the event.
    /// </summary>
    Sent,
    /// <summary>The tracker's name for Sent.</summary>
    Succeeded = Sent,
    /// <summary>
    /// Delivery failed; unlike Unconfigured, it may be tried again.
    /// </summary>
    Failed,
    /// <summary>The destination isn't configured (no Pixel/Measurement id, or no
    /// token). <b>A definitive answer, not a retryable failure</b> — the job stops
    /// re-picking these, so a deploy that's mid-configuration never burns retries.</summary>
    Unconfigured,
    /// <summary>The tracker's name for Unconfigured, set on a log no destination took.</summary>
    NotApplicable = Unconfigured,
}

/// <summary>
/// Definitive half of a conversion, one row per destination — created in the SAME
/// DbContext SaveChanges as its parent <see cref="ConversionEventLog"/> (the
/// multi-INSERT multi-row rule: never a second SaveChanges for this), then
/// dispatched by a background job the existing marketing-retry cadence already
/// runs. Control-plane (no tenant filter). Derived from <see cref="EntityBase"/>.
/// </summary>
public class ConversionDelivery : EntityBase
{
    /// <summary>
    /// Parent event; saved in the same SaveChanges as the event.
    /// </summary>
    public Guid EventLogId { get; set; }
    /// <summary>
    /// Navigation to the parent event; may not be loaded.
    /// </summary>
    public ConversionEventLog? EventLog { get; set; }

    /// <summary>One of <see cref="ConversionDestination"/>.</summary>
    public string Destination { get; set; }

    /// <summary>
    /// Unconfigured is final and is never re-picked for retry.
    /// </summary>
    public ConversionDeliveryStatus Status { get; set; }
    /// <summary>
    /// Dispatch attempts made to this destination.
    /// </summary>
    public int Attempts { get; set; }
    /// <summary>
    /// Last failure text for this destination.
    /// </summary>
    public string? Error { get; set; }
    /// <summary>
    /// When this destination accepted the event.
    /// </summary>
    public DateTimeOffset? DeliveredAtUtc { get; set; }
    /// <summary>
    /// When this delivery row was created.
    /// </summary>
    public DateTimeOffset CreatedAtUtc { get; set; } = DateTimeOffset.UtcNow;
}
