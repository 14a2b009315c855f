using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Desktop;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Which people a campaign reaches: the account profiles join and the
/// shops they run, read through <c>AppDbContext</c> so every query keeps the business/account
/// filters.
/// One set of predicates for two questions — how big the list is, and who it holds — so
/// a preview can never describe a different list to the one that is sent.
/// </summary>
internal static class CampaignAudience
{
    /// <summary>
    /// Which of the two audiences a filter draws. Accounts (the default) are the people who chose to
    /// register; leads are the abandoned sign-ups read from <see cref="SignupLead"/>.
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
        // Say that here rather than return a silent zero.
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
    /// registered, read straight off <see cref="SignupLead"/>. Every row is a person —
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

    /// <summary>
    /// The people an account audience holds: every account profile, narrowed by the filter. Plan,
    /// cycle and lifecycle read each owner's newest subscription. Query filters are off — this is
    /// cross-tenant, operator-only data — so deleted shops are left out by hand.
    /// </summary>
    public static IQueryable<AccountProfile> Accounts(AppDbContext db, AudienceFilter f, DateTimeOffset now)
    {
        var q = db.AccountProfiles.IgnoreQueryFilters().AsNoTracking();
        var subs = db.Subscriptions.IgnoreQueryFilters();
        var latest = subs.Where(s => s.CreatedAtUtc == subs.Where(o => o.OwnerUserId == s.OwnerUserId).Max(o => o.CreatedAtUtc));
        var shops = db.Businesses.IgnoreQueryFilters().Where(b => !b.IsDeleted);

        var (from, to) = Range(f);
        if (f.SignedUpFrom is not null)
        {
            q = q.Where(p => p.CreatedAtUtc >= from);
        }

        if (f.SignedUpTo is not null)
        {
            q = q.Where(p => p.CreatedAtUtc < to);
        }

        if (f.PlanCodes is { Count: > 0 })
        {
            var codes = f.PlanCodes.Select(c => c.Trim().ToLowerInvariant()).ToList();
            var onPlan = latest.Where(s => codes.Contains(s.Plan.Code.ToLower()));
            q = q.Where(p => onPlan.Any(s => s.OwnerUserId == p.UserId));
        }

        if (f.BillingCycles is { Count: > 0 })
        {
            var cycles = f.BillingCycles.Select(c => Enum.Parse<BillingCycle>(c, true)).ToList();
            var onCycle = latest.Where(s => cycles.Contains(s.BillingCycle));
            q = q.Where(p => onCycle.Any(s => s.OwnerUserId == p.UserId));
        }

        if (f.Lifecycle is not null)
        {
            var inStage = Stage(latest, f.Lifecycle, f.LifecycleDays, now);
            q = q.Where(p => inStage.Any(s => s.OwnerUserId == p.UserId));
        }

        if (f.InactiveDays is { } idle)
        {
            // No app activity on or after the day N days back — or none ever.
            var since = PlatformClock.DayOf(now).AddDays(-idle);
            q = q.Where(p => !db.ClientActivityDays.Any(a => a.UserId == p.UserId && a.Day >= since));
        }

        if (f.Adoption == "no_shop")
        {
            q = q.Where(p => !shops.Any(b => b.OwnerUserId == p.UserId));
        }
        else if (f.Adoption == "no_sale")
        {
            // A shop, but no sale in any of the owner's shops; drafts don't count.
            q = q.Where(p => shops.Any(b => b.OwnerUserId == p.UserId)
                && !db.SalesInvoices.IgnoreQueryFilters().Any(i => i.Status != DocumentStatus.Draft
                    && shops.Any(b => b.Id == i.BusinessId && b.OwnerUserId == p.UserId)));
        }

        if (f.Licence is not null || f.CloudSyncExpiringDays is not null)
        {
            // Live licence keys only, the same set the admin account pages count.
            var licences = db.DesktopLicenses.IgnoreQueryFilters()
                .Where(l => l.OwnerUserId != null && l.Kind == DesktopLicenseKind.Key && l.Status == DesktopLicenseStatus.Active
                    && (l.ExpiresAtUtc == null || l.ExpiresAtUtc > now));
            licences = f.Licence switch
            {
                "desktop" => licences.Where(l => l.MaxDevices > 0 && l.MaxMobileDevices <= 0),
                "phone" => licences.Where(l => l.MaxDevices <= 0 && l.MaxMobileDevices > 0),
                "combo" => licences.Where(l => l.MaxDevices > 0 && l.MaxMobileDevices > 0),
                _ => licences,
            };
            if (f.CloudSyncExpiringDays is { } days)
            {
                var until = now.AddDays(days);
                licences = licences.Where(l => l.CloudServicesUntilUtc != null && l.CloudServicesUntilUtc > now && l.CloudServicesUntilUtc <= until);
            }

            q = q.Where(p => licences.Any(l => l.OwnerUserId == p.UserId));
        }

        if (f.UsedChannels is { Count: > 0 })
        {
            var channels = f.UsedChannels
                .Select(c => c switch { "phone" => ClientChannel.Mobile, "desktop" => ClientChannel.Desktop, _ => ClientChannel.Web })
                .Distinct().ToList();
            q = q.Where(p => db.ClientActivityDays.Any(a => a.UserId == p.UserId && channels.Contains(a.Channel)));
        }

        // Source and campaign are what the sign-up lead recorded before the account was made;
        // matched whole and without case, as for leads.
        if (!string.IsNullOrWhiteSpace(f.SignupSource))
        {
            var src = f.SignupSource.Trim();
            q = q.Where(p => db.SignupLeads.Any(l => l.RegisteredUserId == p.UserId && l.Source != null && EF.Functions.ILike(l.Source, src)));
        }

        if (!string.IsNullOrWhiteSpace(f.SignupCampaign))
        {
            var camp = f.SignupCampaign.Trim();
            q = q.Where(p => db.SignupLeads.Any(l => l.RegisteredUserId == p.UserId && l.Campaign != null && EF.Functions.ILike(l.Campaign, camp)));
        }

        if (!string.IsNullOrWhiteSpace(f.Place))
        {
            // An account's place is where its shops are.
            var like = Like(f.Place);
            q = q.Where(p => shops.Any(b => b.OwnerUserId == p.UserId
                && ((b.City != null && EF.Functions.ILike(b.City, like, "\\")) || (b.District != null && EF.Functions.ILike(b.District, like, "\\")))));
        }

        return q;
    }

    /// <summary>
    /// The newest subscriptions in a lifecycle stage. The time-windowed stages read their window
    /// from <paramref name="days"/>; without one, the ending/renewing stages look a week ahead,
    /// the lapsed and ended stages take every age, and "lapsed long" means over 90 days.
    /// </summary>
    private static IQueryable<Subscription> Stage(IQueryable<Subscription> latest, string stage, int? days, DateTimeOffset now)
    {
        var ahead = now.AddDays(days ?? 7);
        var back = now.AddDays(-(days ?? 0));
        var longBack = now.AddDays(-(days ?? 90));
        var windowed = days is not null;
        return stage switch
        {
            CampaignLifecycle.InTrial => latest.Where(s => s.Status == SubscriptionStatus.Trialing && s.TrialEndUtc > now),
            CampaignLifecycle.TrialEnding => latest.Where(s => s.Status == SubscriptionStatus.Trialing && s.TrialEndUtc > now && s.TrialEndUtc <= ahead),
            CampaignLifecycle.TrialEndedUnpaid => latest.Where(s => s.CurrentPeriodStartUtc == null && s.Status != SubscriptionStatus.Active
                && s.TrialEndUtc <= now && (!windowed || s.TrialEndUtc > back)),
            CampaignLifecycle.PayingActive => latest.Where(s => s.Status == SubscriptionStatus.Active && s.CurrentPeriodEndUtc > now),
            CampaignLifecycle.RenewingSoon => latest.Where(s => s.Status == SubscriptionStatus.Active && s.CurrentPeriodEndUtc > now && s.CurrentPeriodEndUtc <= ahead),
            CampaignLifecycle.PaidLapsed => latest.Where(s => s.CurrentPeriodStartUtc != null && s.CurrentPeriodEndUtc <= now
                && s.Status != SubscriptionStatus.Cancelled && s.Status != SubscriptionStatus.Suspended && (!windowed || s.CurrentPeriodEndUtc > back)),
            CampaignLifecycle.PaidLapsedLong => latest.Where(s => s.CurrentPeriodStartUtc != null && s.CurrentPeriodEndUtc <= longBack
                && s.Status != SubscriptionStatus.Cancelled && s.Status != SubscriptionStatus.Suspended),
            CampaignLifecycle.Cancelled => latest.Where(s => s.Status == SubscriptionStatus.Cancelled),
            _ => latest.Where(s => s.Status == SubscriptionStatus.Suspended),
        };
    }
}
