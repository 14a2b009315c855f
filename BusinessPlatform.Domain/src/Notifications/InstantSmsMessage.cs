using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>
/// The business events that can trigger an automatic SMS; each has its own enable flag and Since
/// stamp on InstantSmsRule.
/// </summary>
public enum InstantSmsEvent { Sale, Booking, Payment, OrderReady }
/// <summary>
/// Skipped and Failed rows are still written, so an event that could not send is recorded all the
/// same.
/// </summary>
public enum InstantSmsStatus { Queued, Sent, Failed, Skipped }

/// <summary>One auto-SMS (or one auto-SMS attempt if <see cref="Status"/>=Skipped/Failed)
/// per business event. Drives both the dedupe (a single Sale is one SMS — re-saves of the
/// same document don't re-fire) and the soft guardrail (when credits run out we
/// still record that the event <em>would</em> have sent, so the panel keeps telling the
/// truth about what happened on a customer's till while the wallet was empty). The
/// matching <c>NotificationLog</c> is the actual SMS-send record; this entity is the
/// per-event business-action record.</summary>
public class InstantSmsMessage : TenantEntity
{
    /// <summary>
    /// Together with DocumentId this names the event, so a re-saved document does not send a second
    /// SMS.
    /// </summary>
    public InstantSmsEvent Event { get; set; }
    /// <summary>
    /// The document that triggered the SMS, such as a sale or a booking.
    /// </summary>
    public Guid DocumentId { get; set; }
    /// <summary>
    /// The party the SMS goes to.
    /// </summary>
    public Guid PartyId { get; set; }
    /// <summary>
    /// The outcome for this event.
    /// </summary>
    public InstantSmsStatus Status { get; set; }
    /// <summary>NotificationLog row if the SMS was actually sent / recorded.</summary>
    public Guid? NotificationLogId { get; set; }
    /// <summary>
    /// SMS credits spent on this event.
    /// </summary>
    public int Credits { get; set; }
    /// <summary>Why a Skipped / Failed event ended that way — surfaced in the panel for
    /// honest per-event reporting (e.g. "Instant SMS already used its free 5 this month").</summary>
    public string? Error { get; set; }
}
