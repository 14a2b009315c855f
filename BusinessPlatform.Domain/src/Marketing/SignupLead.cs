using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Domain.Marketing;

// A "lead" is someone who started signing up but hasn't finished. Two
// shapes share this table, split by `Kind`:
//
//   Kind = "owner" → trader/shop products (DukanLekho, CourierEntry,
//                    DukanFundraising). Locale is "bn" today.
//   Kind = "candidate" → a candidate campaign's express-interest form.
//                    Locale is "en". The free-text location they typed
//                    lives in Note.
//
// `EntityBase` provides Id; the first and last visit times live in
// `FirstSeenAtUtc` / `LastSeenAtUtc`.
public class SignupLead : EntityBase
{
    /// <summary>
    /// Phone is the key a returning visitor is matched on, so repeat visits bump Visits on one row
    /// rather than adding rows.
    /// </summary>
    public string Phone { get; set; } = null!;
    public string? Email { get; set; }
    public string? FullName { get; set; }
    /// <summary>
    /// Status is kept apart from RegisteredUserId; the two are set independently in this class.
    /// </summary>
    public SignupLeadStatus Status { get; set; }

    public string? IpAddress { get; set; }
    public string? Country { get; set; }
    public string? City { get; set; }
    public string? UserAgent { get; set; }

    // Marketing triage — distinguishes which marketing surface a lead
    // came in through. "owner" is the default: a trader/shop
    // visitor through DukanLekho / CourierEntry / DukanFundraising.
    public string Kind { get; set; } = "owner";

    /// <summary>
    /// Defaults match the "owner" shape; a "candidate" lead is expected to carry "en" instead.
    /// </summary>
    public string Locale { get; set; } = "bn";

    // Attribution captured from the marketing page on which the visitor
    // landed. `ReferralCode` carries the referral code the visitor arrived
    // with. `LandingPage` records the marketing path the visitor started on
    // so admins can see which copy drove the signup attempt.
    public string? Source { get; set; }
    /// <summary>
    /// Source, Medium and Campaign are optional attribution values and stay null when the landing
    /// page carried none.
    /// </summary>
    public string? Medium { get; set; }
    public string? Campaign { get; set; }
    public string? ReferralCode { get; set; }
    public string? LandingPage { get; set; }

    // Visit count: increments every time the same phone returns to the
    // marketing signup widget without registering. The first visit
    // creates the lead with Visits = 1; subsequent visits update both
    // `Visits` and `LastSeenAtUtc` on the same row.
    public int Visits { get; set; } = 1;
    /// <summary>
    /// FirstSeenAtUtc is fixed by the first visit; only LastSeenAtUtc moves on a return visit.
    /// </summary>
    public DateTimeOffset FirstSeenAtUtc { get; set; }
    public DateTimeOffset LastSeenAtUtc { get; set; }

    /// <summary>
    /// Both registration fields are null while the lead is still an unfinished signup.
    /// </summary>
    public Guid? RegisteredUserId { get; set; }
    public DateTimeOffset? RegisteredAtUtc { get; set; }

    // Marketing CRM — relationship columns. Unsubscribe is recorded at
    // the Lead level too: a lead with `MarketingUnsubscribedAtUtc` set
    // is not contactable.
    public int ContactCount { get; set; }
    /// <summary>
    /// ContactCount, LastContactedAtUtc and LastChannel describe the latest outreach, so they
    /// should change together.
    /// </summary>
    public DateTimeOffset? LastContactedAtUtc { get; set; }
    public string? LastChannel { get; set; }
    public string? LastMessage { get; set; }
    /// <summary>
    /// For "candidate" leads Note holds the typed location, so it is not free for other notes on
    /// those rows.
    /// </summary>
    public string? Note { get; set; }
    /// <summary>
    /// A non-null value marks the lead as not contactable, whatever ContactCount says.
    /// </summary>
    public DateTimeOffset? MarketingUnsubscribedAtUtc { get; set; }
}
