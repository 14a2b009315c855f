using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Which people a campaign reaches: the account profiles join (Businesses.md §3) and the
/// shops they run, read through <c>AppDbContext</c> so every query keeps the business/account
/// filters (Businesses.md §6.1).
/// One set of predicates for two questions — how big the list is, and who it holds — so
/// a preview can never describe a different list to the one that is sent.
/// </summary>
internal static class CampaignAudience
{
    /// <summary>
    /// Which of the two audiences a filter draws. Accounts (the default) are the people who chose to
    /// register; leads are the abandoned sign-ups read from <see cref="SignupLead"/> (Messaging.md §4).
    /// </summary>
    public const string SourceAccounts = "accounts";
    /// <summary>
    /// IsLeads compares without regard to case. Any other or missing Source means accounts.
    /// </summary>
    public const string SourceLeads = "leads";

    public static bool IsLeads(AudienceFilter f)
        => string.Equals(f.Source, SourceLeads, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// What is wrong with a filter's own shape, or <c>null</c> — checked on its own, before
    /// any of the many reads it drives.
    /// </summary>
    public static string? Validate(AudienceFilter f)
    {
        // A null field means "no filter" throughout, so only values that are present are checked.
        if (f.Lifecycle is not null && !CampaignLifecycle.All.Contains(f.Lifecycle))
        {
            return "Unknown subscription status.";
        }

        if (f.Adoption is not (null or "no_shop" or "no_sale"))
        {
            return "Unknown shop stage.";
        }

        if (f.Licence is not (null or "desktop" or "phone" or "combo" or "any"))
        {
            return "Unknown licence type.";
        }

        if (f.BillingCycles is not null &&
            f.BillingCycles.Any(c => !Enum.TryParse<Domain.Enums.BillingCycle>(c, true, out _)))
        {
            return "Unknown billing term.";
        }

        if (f.UsedChannels is not null && f.UsedChannels.Any(c => c is not ("web" or "phone" or "desktop")))
        {
            return "Unknown app channel.";
        }

        // A null count matches neither bound of the pattern, so it passes.
        foreach (var days in new[] { f.LifecycleDays, f.InactiveDays, f.CloudSyncExpiringDays })
        {
            if (days is < 0 or > 3650)
            {
                return "Day counts must be between 0 and 3650.";
            }
        }

        // Equal dates are allowed. Range makes the end date inclusive, so a one-day range still
        // covers a whole day.
        if (f.SignedUpFrom is { } from && f.SignedUpTo is { } to && to < from)
        {
            return "The sign-up date range ends before it starts.";
        }

        // A lead is a sign-up that never finished, so it has no plan, no activity and no licence —
        // only when, how they came in, and whether they left a phone or an email to reach
        // (Messaging.md §3.3). Say that here rather than return a silent zero.
        if (IsLeads(f) && (f.PlanCodes is { Count: > 0 } || f.BillingCycles is { Count: > 0 } || f.Lifecycle is not null ||
                           f.InactiveDays is not null || f.Adoption is not null || f.Licence is not null ||
                           f.CloudSyncExpiringDays is not null || f.UsedChannels is { Count: > 0 }))
        {
            return "Abandoned sign-ups have no plan, activity or licence to filter on. Use date, source, campaign or place.";
        }

        return null;
    }

    /// <summary>A contains-pattern for ILIKE, with the wildcards in the raw text escaped.</summary>
    private static string Like(string raw) =>
        "%" + raw.Trim().Replace(@"\", @"\\").Replace("%", @"\%").Replace("_", @"\_") + "%";

    private static (DateTimeOffset From, DateTimeOffset To) Range(AudienceFilter f)
    {
        // A date is read as midnight in the CampaignRules.Dhaka zone, then converted to UTC, so
        // day boundaries follow that zone and not the server's.
        DateTimeOffset From(DateOnly d) => new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue), CampaignRules.Dhaka).ToUniversalTime();

        var from = f.SignedUpFrom is { } a ? From(a) : DateTimeOffset.MinValue;
        // The end bound is the start of the next day, compared with <. An end date of day D
        // therefore takes everything up to, but not including, D+1 at 00:00 local time.
        var to = f.SignedUpTo is { } b ? From(b.AddDays(1)) : DateTimeOffset.MaxValue;
        return (from, to);
    }

    /// <summary>
    /// The people a lead audience holds: <c>users</c> the abandoned-signup reconciler wrote that never
    /// registered, read straight off <see cref="SignupLead"/> (Messaging.md §4.1). Every row is a person —
    /// there is no "which product" to answer for, because no product was asked for.
    /// </summary>
    public static IQueryable<SignupLead> Leads(AppDbContext db, AudienceFilter f)
    {
        // A lead needs some way to reach it. Leads that registered, opted out or were skipped
        // never enter, whatever the filter says.
        var q = db.SignupLeads.AsNoTracking()
            .Where(l => l.Kind == "owner"
                && l.RegisteredUserId == null
                && l.Status != SignupLeadStatus.Dismissed
                && l.Status != SignupLeadStatus.Registered
                && (l.Email != null || l.Phone != null));

        var (from, to) = Range(f);
        // The filters are applied only when a date was given, so the MinValue and MaxValue
        // sentinels never reach SQL.
        if (f.SignedUpFrom is not null)
        {
            q = q.Where(l => l.FirstSeenAtUtc >= from);
        }

        if (f.SignedUpTo is not null)
        {
            q = q.Where(l => l.FirstSeenAtUtc < to);
        }

        if (!string.IsNullOrWhiteSpace(f.SignupSource))
        {
            var src = f.SignupSource.Trim();
            // Source and campaign are matched whole, without case and without % around them,
            // whereas place is a contains-match.
            q = q.Where(l => l.Source != null && EF.Functions.ILike(l.Source, src));
        }

        if (!string.IsNullOrWhiteSpace(f.SignupCampaign))
        {
            var camp = f.SignupCampaign.Trim();
            q = q.Where(l => l.Campaign != null && EF.Functions.ILike(l.Campaign, camp));
        }

        if (!string.IsNullOrWhiteSpace(f.Place))
        {
            var like = Like(f.Place);
            q = q.Where(l => l.City != null && EF.Functions.ILike(l.City, like));
        }

        return q;
    }
}
