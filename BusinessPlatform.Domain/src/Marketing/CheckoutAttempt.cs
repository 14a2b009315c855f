using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Marketing;

/// <summary>Where one checkout attempt stands. Failed isn't enforced here — every
/// attempt the customer started stays in the backlog across all 5 states; "failed
/// attempts" is a reporting filter (Status=Contacted, ContactedAtUtc≤H, no paid
/// invoice), not a separate state, because the same attempt row has to survive a
/// later re-start by the same person (UpsertAttemptAsync refreshes every field and
/// drops back to Pending).</summary>
public enum CheckoutAttemptStatus
{
    /// <summary>Just started — the 10:00/22:30 backlog job picks it up.</summary>
    Pending = 0,
    /// <summary>A WhatsApp/call follow-up has gone out (manually or auto-WhatsApp job).</summary>
    Contacted = 1,
    /// <summary>A paid invoice eventually landed for this phone — the lead converted on its own.</summary>
    Converted = 2,
    /// <summary>A sales note already exists for this number — excluded from both the backlog queue and every count.</summary>
    LeadExists = 3,
    /// <summary>Manual only — staff decide not to call this abandoned user at all. Stops
    /// the 10:00/22:30 backlog job from ever picking them up again; no other column
    /// records this decision, so it is a state, not a reporting filter like "failed".</summary>
    DoNotCall = 4,
}

/// <summary>
/// One started-but-unfinished checkout (plan or add-on purchase), kept so staff
/// can follow up with the person. Control-plane (no tenant filter).
/// </summary>
public class CheckoutAttempt : EntityBase
{
    /// <summary>Null when the visitor wasn't signed in.</summary>
    public Guid? UserId { get; set; }
    /// <summary>Client-generated id so a repeated start updates the same row.</summary>
    public Guid? ClientRef { get; set; }

    /// <summary>
    /// Contact details captured at checkout; any can be null for a visitor who wasn't signed in.
    /// </summary>
    public string? Phone { get; set; }
    /// <summary>
    /// Email captured at checkout, if given.
    /// </summary>
    public string? Email { get; set; }
    /// <summary>
    /// Name captured at checkout, if given.
    /// </summary>
    public string? FullName { get; set; }

    /// <summary>What was being bought: "plan" by default.</summary>
    public string Kind { get; set; } = "plan";
    /// <summary>
    /// The product being bought; defaults to "plan", the same as Kind.
    /// </summary>
    public string Product { get; set; } = "plan";
    /// <summary>
    /// Plan chosen, when the purchase is a plan.
    /// </summary>
    public string? PlanName { get; set; }
    /// <summary>
    /// Billing cycle chosen at checkout.
    /// </summary>
    public string? BillingCycle { get; set; }
    /// <summary>
    /// Value of the checkout in CurrencyCode.
    /// </summary>
    public decimal Value { get; set; }
    /// <summary>
    /// Defaults to BDT.
    /// </summary>
    public string CurrencyCode { get; set; } = "BDT";

    /// <summary>
    /// When this checkout was first started.
    /// </summary>
    public DateTimeOffset StartedAtUtc { get; set; }
    /// <summary>
    /// Refreshed each time the same checkout is opened again.
    /// </summary>
    public DateTimeOffset LastSeenAtUtc { get; set; }
    /// <summary>How many times the checkout was opened.</summary>
    public int Visits { get; set; } = 1;

    /// <summary>
    /// A re-start of the checkout drops this back to Pending.
    /// </summary>
    public CheckoutAttemptStatus Status { get; set; }
    /// <summary>
    /// When follow-up went out; the "failed attempts" report filters on it.
    /// </summary>
    public DateTimeOffset? ContactedAtUtc { get; set; }
    /// <summary>
    /// Staff note on the follow-up.
    /// </summary>
    public string? Note { get; set; }
}
