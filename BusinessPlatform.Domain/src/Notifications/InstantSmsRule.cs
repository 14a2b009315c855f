using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>
/// Per-tenant master control for the Instant SMS service. Created lazily the first time the
/// user visits Tools → Instant SMS. <see cref="BookingSinceUtc"/> records the wall clock at
/// which booking-arrival SMS was turned on so only SMS that happen AFTER that
/// moment send — the per-event <see cref="NotificationLog"/> NotBefore then enforces it;
/// the two events are gated independently because a newly-launched shipment (booking) is a
/// different announcement than a sender who started booking (booking-arrival SMS).
/// </summary>
public class InstantSmsRule : TenantEntity
{
    /// <summary>
    /// Gates the Sale SMS; SaleSinceUtc decides which events after it was turned on still send.
    /// </summary>
    public bool SaleEnabled { get; set; }
    /// <summary>
    /// Gates the booking-arrival SMS, separately from the Sale toggle.
    /// </summary>
    public bool BookingEnabled { get; set; }
    /// <summary>
    /// Gates the Payment SMS.
    /// </summary>
    public bool PaymentEnabled { get; set; }
    /// <summary>Method-B order-ready trigger flips this on. The cashier toggles per-sale via the
    /// SMS panel's "Customer waiting" switch, so the complex-order alert and the retail Sale SMS
    /// use the same Instant-SMS balance but different prompts.</summary>
    public bool OrderReadyEnabled { get; set; }
    /// <summary>Method-B "customer waiting" SMS body. Null/blank = the built-in Bengali/English
    /// retail-desk fallback. Editable via the same "Edit the message" textarea the other events use.</summary>
    public string? OrderReadyBody { get; set; }
    /// <summary>Stamped at enable time (or after a 24h re-enable cooldown) — every event enqueued before this is dropped.</summary>
    public DateTimeOffset? SaleSinceUtc { get; set; }
    /// <summary>
    /// Set when booking-arrival SMS is turned on; only events after this moment send.
    /// </summary>
    public DateTimeOffset? BookingSinceUtc { get; set; }
    /// <summary>
    /// Same cut-off for the Payment SMS.
    /// </summary>
    public DateTimeOffset? PaymentSinceUtc { get; set; }
    /// <summary>Stamped when the per-event gate for "Customer waiting" (the Sale toggle ON +
    /// OrderReady toggle ON simultaneously) goes ON. Until then the first complete-now triggers
    /// no SMS; the second one onward does. Same pattern as <see cref="SaleSinceUtc"/> for the
    /// retail SMS but on a separate trigger (UpdateDocument with *destination = Complete now*
    /// rather than PostSales).</summary>
    public DateTimeOffset? OrderReadySinceUtc { get; set; }
    /// <summary>Editable message templates. Placeholders {BIZ} {PARTY} {AMOUNT} {REF}
    /// {OLD} {NEW} {METHOD} {BALANCE} {REMINDER} replaced at send time. Null/blank = built-in
    /// fallback in BuildBody. Booking has no {AMOUNT}/{METHOD} — the Booking event is a
    /// delivery-arrival notice on our platform, fired when the tracking
    /// status flips to Received; the sender/courier's actual shipment SMS (their own
    /// "booking happened" alert) is out of Cytanex scope.</summary>
    public string? SaleBody { get; set; }
    /// <summary>See above — Booking = receiver-arrival notice on our dashboard, not the booking itself.</summary>
    public string? BookingBody { get; set; }
    /// <summary>
    /// Payment template; null or blank uses the built-in fallback.
    /// </summary>
    public string? PaymentBody { get; set; }
    /// <summary>
    /// Language of the built-in fallback bodies; defaults to Bengali.
    /// </summary>
    public string Language { get; set; } = "bn";
    /// <summary>Structured per-tenant escalation banner shown in the Tools →
    /// Instant SMS panel when a send fails for a reason the customer can only fix (policy /
    /// credits / SIM / provider backend). Distinct from <see cref="NotificationLog"/>'s
    /// per-message Error column: that's a feed that gets long; this is a single "current state"
    /// arm the UI can render as a red banner above the feed. Cleared on the next Sent so the
    /// banner is not stuck after the customer has already fixed the cause.</summary>
    public string? LastError { get; set; }
    /// <summary>
    /// When LastError was set, so the banner can show how old the problem is.
    /// </summary>
    public DateTimeOffset? LastErrorAtUtc { get; set; }
}
