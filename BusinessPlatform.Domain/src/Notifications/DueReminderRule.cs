using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Notifications;

/// <summary>
/// Per-tenant setting for the due-payment reminder rule (Tools screen). Created
/// lazily the first time the user visits Tools → Reminders, so the rule isn't
/// silently live before they've seen the toggle. When <see cref="Enabled"/> is
/// false, the daily background job skips this tenant entirely.
/// </summary>
public class DueReminderRule : TenantEntity
{
    /// <summary>
    /// Defaults to false, so a rule created lazily on the first Tools visit sends nothing until the
    /// user turns it on.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>Re-send to the same party no more than once every N days.</summary>
    public int EveryDays { get; set; } = 7;
    /// <summary>Skip parties whose outstanding balance is below this.</summary>
    public decimal MinDue { get; set; } = 100m;
    /// <summary>Maximum reminders before the party stops getting any (until they pay).</summary>
    public int MaxSends { get; set; } = 3;
    /// <summary>Send hour in tenant-local time (0–23). The job runs every few
    /// hours and only sends when now.Hour == SendHour, so editing this on the
    /// fly takes effect within the next scheduler tick.</summary>
    public int SendHour { get; set; } = 10;
    /// <summary>Message language: "bn" or "en".</summary>
    public string Language { get; set; } = "bn";
    /// <summary>
    /// The user's own reminder text for this business — placeholders {name},
    /// {due}, {business} are filled in per party at send time. Null/blank = use
    /// the built-in template for the chosen style and language.
    /// </summary>
    public string? Body { get; set; }
    /// <summary>Local date the daily job last ran for this tenant — used to
    /// dedupe when the user changes the hour and the job ticks twice on the
    /// new hour during the same day.</summary>
    public DateOnly? LastRunOn { get; set; }
    /// <summary>
    /// Count of reminders sent on the LastRunOn run, shown as the outcome of that run.
    /// </summary>
    public int LastRunSent { get; set; }
    /// <summary>
    /// SMS credits spent on the LastRunOn run.
    /// </summary>
    public int LastRunCredits { get; set; }
    /// <summary>
    /// Error from the last run; null when it finished without one.
    /// </summary>
    public string? LastRunError { get; set; }
}

/// <summary>
/// One per-(tenant, party) reminder counter. Lets the job cap a customer's
/// total reminders and space them out — so a client who keeps ignoring us
/// stops getting nagged after MaxSends, and stays on the periodic cadence
/// otherwise.
/// </summary>
public class PartyReminderState : TenantEntity
{
    /// <summary>
    /// Pairs with the tenant to give one counter row per party; a second row for the same party
    /// would split SendCount and weaken the MaxSends cap.
    /// </summary>
    public Guid PartyId { get; set; }
    /// <summary>How many reminders this party has received so far.</summary>
    public int SendCount { get; set; }
    /// <summary>
    /// Compared with EveryDays so the same party is reminded again only once the gap has passed,
    /// for example last sent on the 1st with EveryDays 7 means the next send is the 8th or later.
    /// </summary>
    public DateOnly LastSentOn { get; set; }
    /// <summary>Snapshot of the due that was on the bill the last time we reminded —
    /// useful for the back-office view ("remind again, due grew from 5,000 to 7,500").</summary>
    public decimal LastBalance { get; set; }
}
