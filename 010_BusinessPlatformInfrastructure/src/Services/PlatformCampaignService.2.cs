using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Domain.Messaging;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Platform-level outreach campaigns. Authoring and scheduling are synchronous
/// database work; sending runs on the shared campaign engine so every campaign type
/// uses the same channel fan-out, retry and claiming machinery.
///
/// Recipients are N rows per campaign rather than one, which is why this has its own
/// service rather than fitting the tenant audience model: a cohort can be tens of
/// thousands of accounts and must never be snapshotted as a single JSON column.
///
/// Every query here filters on no tenant id, and the context ignores their global
/// query filters by design (see <see cref="PlatformReconciliationService"/>) - this is
/// cross-tenant, operator-only data.
///
/// Offer attribution. An offer campaign mints ONE coupon per campaign and one click
/// link per recipient. The click URL carries the campaign id and the recipient id, and
/// that recipient id is what ties a redemption back to a campaign "on the clock": no
/// cookie, no fingerprint, and no boundary condition on whether a contact was
/// re-imported between the send and the click.
/// </summary>
public sealed partial class PlatformCampaignService : IPlatformCampaignService
{
    private readonly BusinessPlatformDbContext _db;
    private readonly ICampaignSender _sender;
    private readonly ICampaignRunner _runner;
    private readonly ITimeZoneResolver _tz;
    private readonly IProductLinkService _links;
    private readonly TimeProvider _clock;

    private int ExpiringLeadDays => Opt(MarketingOptions.Keys.ExpiringLeadAgeDays, MarketingOptions.Defaults.ExpiringLeadAgeDays);

    /// <summary>How long someone must be inactive before an inactivity campaign
    /// counts them.</summary>
    private int InactiveDays => Math.Max(1, Opt(MarketingOptions.Keys.InactiveDays, MarketingOptions.Defaults.InactiveDays));

    private int Opt(string key, int fallback) => _clock.Required(key, fallback);

    public PlatformCampaignService(BusinessPlatformDbContext db, ICampaignSender sender, ICampaignRunner runner,
        ITimeZoneResolver tz, IProductLinkService links, TimeProvider clock)
    {
        _db = db;
        _sender = sender;
        _runner = runner;
        _tz = tz;
        _links = links;
        _clock = clock;
    }

    // ---------------------------------------------------------------- audiences

    public async Task<List<AudienceMemberDto>> PreviewAudienceAsync(PlatformAudienceSelector selector, CancellationToken ct)
    {
        // Materialised and deduped in the shared builder - the send loop uses the same
        // call, so the count an operator saw is the count that gets queued.
        var people = await GetPeopleAsync(selector, ct);

        // The preview keeps only people with an email or a phone, and shows at most 10. The full
        // audience can be larger and can include people with neither.
        return people
            .Where(x => x.Email is not null || x.Phone is not null)
            .Take(10)
            .Select(x => new AudienceMemberDto($"{x.FullName} · {x.Email ?? x.Phone}"))
            .ToList();
    }

    public async Task<List<CampaignSummaryDto>> CampaignPerformanceAsync(int take, CancellationToken ct)
    {
        // Two queries total, regardless of how many campaigns and recipients there are.
        var campaigns = await _db.PlatformOutreachCampaigns.AsNoTracking()
            .OrderByDescending(c => c.CreatedAtUtc).Take(take)
            .ToListAsync(ct);
        // The ids come from the page already fetched, so the aggregation covers only the newest
        // `take` campaigns.
        var ids = campaigns.Select(c => c.Id).ToList();

        // One grouped aggregation over the recipient rows rather than a query per
        // campaign, bucketed per channel into sent, failed, skipped and pending.
        var counts = await _db.PlatformCampaignRecipients.AsNoTracking()
            .Where(r => ids.Contains(r.CampaignId))
            .GroupBy(r => r.CampaignId)
            .Select(g => new
            {
                g.Key,
                Clicked = g.Sum(r => r.ClickedAtUtc != null ? 1 : 0),
                WaSent = g.Sum(r => r.WhatsAppStatus == ChannelOutcome.Sent ? 1 : 0),
                WaSkipped = g.Sum(r => r.WhatsAppStatus == ChannelOutcome.Skipped ? 1 : 0),
                WaPending = g.Sum(r => r.WhatsAppStatus == ChannelOutcome.Pending ? 1 : 0),
                PushSent = g.Sum(r => r.PushStatus == ChannelOutcome.Sent ? 1 : 0),
                PushFailed = g.Sum(r => r.PushStatus == ChannelOutcome.Failed ? 1 : 0),
                PushSkipped = g.Sum(r => r.PushStatus == ChannelOutcome.Skipped ? 1 : 0),
                PushPending = g.Sum(r => r.PushStatus == ChannelOutcome.Pending ? 1 : 0),
                InSent = g.Sum(r => r.InAppStatus == ChannelOutcome.Sent ? 1 : 0),
                InFailed = g.Sum(r => r.InAppStatus == ChannelOutcome.Failed ? 1 : 0),
                InSkipped = g.Sum(r => r.InAppStatus == ChannelOutcome.Skipped ? 1 : 0),
                InPending = g.Sum(r => r.InAppStatus == ChannelOutcome.Pending ? 1 : 0),
                MailSent = g.Sum(r => r.EmailStatus == ChannelOutcome.Sent ? 1 : 0),
                MailFailed = g.Sum(r => r.EmailStatus == ChannelOutcome.Failed ? 1 : 0),
                MailSkipped = g.Sum(r => r.EmailStatus == ChannelOutcome.Skipped ? 1 : 0),
                MailPending = g.Sum(r => r.EmailStatus == ChannelOutcome.Pending ? 1 : 0),
                SmsSent = g.Sum(r => r.SmsStatus == ChannelOutcome.Sent ? 1 : 0),
                SmsFailed = g.Sum(r => r.SmsStatus == ChannelOutcome.Failed ? 1 : 0),
                SmsSkipped = g.Sum(r => r.SmsStatus == ChannelOutcome.Skipped ? 1 : 0),
                SmsPending = g.Sum(r => r.SmsStatus == ChannelOutcome.Pending ? 1 : 0),
            })
            .ToDictionaryAsync(x => x.Key, ct);

        return campaigns.Select(c =>
        {
            // A campaign with no recipient rows has no entry in the dictionary, so every count
            // falls back to 0.
            var n = counts.GetValueOrDefault(c.Id);
            return new CampaignSummaryDto(c.Id, c.Name, c.Category, c.AudienceKind, c.Status,
                c.Channels, c.ScheduledAtUtc, c.StartedAtUtc, c.CompletedAtUtc, c.RecipientCount,
                new ChannelCountsDto(n?.PushSent ?? 0, n?.PushFailed ?? 0, n?.PushSkipped ?? 0, n?.PushPending ?? 0),
                new ChannelCountsDto(n?.InSent ?? 0, n?.InFailed ?? 0, n?.InSkipped ?? 0, n?.InPending ?? 0),
                new ChannelCountsDto(n?.MailSent ?? 0, n?.MailFailed ?? 0, n?.MailSkipped ?? 0, n?.MailPending ?? 0),
                new ChannelCountsDto(n?.SmsSent ?? 0, n?.SmsFailed ?? 0, n?.SmsSkipped ?? 0, n?.SmsPending ?? 0),
                n?.Clicked ?? 0,
                c.CreatedAtUtc,
                new ChannelCountsDto(n?.WaSent ?? 0, 0, n?.WaSkipped ?? 0, n?.WaPending ?? 0),
                c.Error);
        }).ToList();
    }

    /// <summary>The one materialiser. <see cref="PreviewAudienceAsync"/> and the send
    /// loop both call it, so the count an operator saw is the count that gets queued.</summary>
    private async Task<List<Person>> GetPeopleAsync(PlatformAudienceSelector sel, CancellationToken ct)
    {
        if (sel.Kind == PlatformAudience.Leads)
        {
            var q = _db.SignupLeads.IgnoreQueryFilters().AsNoTracking()
                .Where(l => l.MarketingUnsubscribedAtUtc == null);

            // By default a lead already linked to an account is excluded. This keeps the person
            // from being reached once as a lead and again as an account.
            if (!sel.IncludeLeadsClaimed) q = q.Where(l => l.AccountId == null);
            if (!sel.IncludeUnverifiedLeads) q = q.Where(l => l.EmailVerifiedAtUtc != null);

            if (sel.WithEmail is not null) q = q.Where(l => (l.Email != null) == sel.WithEmail.Value);
            if (sel.WithPhone is not null) q = q.Where(l => (l.Phone != null) == sel.WithPhone.Value);

            // Archived is a soft state, not a delete, and both the sweep and the manual
            // endpoints leave the row in place. Without this a campaign aimed at expiring
            // leads would go on reaching people nobody can see - or chase again.
            if (!sel.IncludeArchived) q = q.Where(l => l.ArchivedAtUtc == null);

            // The lead-only windows. "Age" is counted from when the lead appeared, not
            // when it returned, so a lead that keeps coming back - and keeps ignoring the
            // sign-up prompt - still ages out.
            if (sel.NewSinceHours is not null)
            {
                var since = _clock.CutoffHours(MarketingOptions.Keys.NewSinceHoursMax, MarketingOptions.Defaults.NewSinceHoursMax, sel.NewSinceHours.Value);
                q = q.Where(l => l.FirstSeenAtUtc >= since);
            }
            if (sel.StaleDays is not null)
            {
                var stale = _clock.CutoffDays(MarketingOptions.Keys.LeadStaleDaysMax, MarketingOptions.Defaults.LeadStaleDaysMax, sel.StaleDays.Value);
                // Stale leads are those first seen on or before the cutoff. This lead path has no
                // archive-horizon bound, unlike the account path.
                q = q.Where(l => l.FirstSeenAtUtc <= stale);
            }
            // Leads first seen on or before the expiring-age cutoff from options. Newer leads are
            // excluded.
            if (sel.ExpiringOnly) q = q.Where(l => l.FirstSeenAtUtc <= _clock.DaysAgo(ExpiringLeadDays));

            var leads = await q.Select(l => new { l.Id, l.FullName, l.Email, l.Phone, l.Locale, l.FirstSeenAtUtc, l.MarketingUnsubscribedAtUtc })
                .ToListAsync(ct);

            // The "l:" and "u:" prefixes keep lead and account keys apart, so the same Guid cannot
            // collide across the two kinds.
            return leads.Select(l => new Person($"l:{l.Id:N}", null, l.Id, l.FullName, l.Email, l.Phone,
                LanguageOf(l.Locale), l.FirstSeenAtUtc, l.MarketingUnsubscribedAtUtc != null,
                null, null, null, null, false, null, false)).ToList();
        }

        // Accounts. Email and phone live on the user row, not the profile; the marketing
        // opt-out and the name live on the profile. One query joins everything the
        // per-recipient context needs, so the send loop never reads the database again
        // once the audience is built.
        var users = await _db.Users.AsNoTracking()
            .Where(u => u.IsActive)
            .SelectMany(u => _db.AccountProfiles.Where(p => p.UserId == u.Id).DefaultIfEmpty(), (u, p) => new
            {
                UserId = u.Id,
                FullName = p != null ? p.FullName : null,
                u.Email,
                u.Phone,
                PreferredLocale = p != null ? p.PreferredLocale : null,
                u.CreatedAtUtc,
                MarketingUnsubscribedAtUtc = p != null ? p.MarketingUnsubscribedAtUtc : null,
                Verified = u.EmailVerifiedAtUtc != null,
            })
            .ToListAsync(ct);

        // Place and plan per account. A single query per dimension, fetched once and
        // looked up in memory - for a 20 000-account cohort this is a handful of queries
        // total, not several per person.
        var ids = users.Select(u => u.UserId).ToList();
        // When an owner has several non-archived businesses, only the most recently created one
        // counts as their shop.
        var shops = (await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => b.OwnerUserId != null && ids.Contains(b.OwnerUserId!.Value) && !b.IsArchived)
            .Select(b => new { OwnerUserId = b.OwnerUserId!.Value, b.Id, b.Name, b.CreatedAtUtc })
            .ToListAsync(ct))
            .GroupBy(b => b.OwnerUserId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.CreatedAtUtc).First());
        // When an owner has several subscriptions, only the most recently created one counts,
        // whatever its status.
        var subs = (await _db.BillingSubscriptions.AsNoTracking()
            .Where(s => ids.Contains(s.OwnerUserId))
            .Select(s => new { s.OwnerUserId, s.PlanId, s.Status, s.CurrentPeriodEndUtc, s.TrialEndUtc, s.CreatedAtUtc })
            .ToListAsync(ct))
            .GroupBy(s => s.OwnerUserId)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.CreatedAtUtc).First());

        // The last day each account was seen, and whether they have one of OUR push
        // endpoints at all. One query per side, fetched the same way.
        var lastSeen = await _db.Users.AsNoTracking()
            .Where(u => u.LastSeenDateUtc != null)
            .Select(u => new { Key = u.Id, Last = u.LastSeenDateUtc!.Value })
            .ToDictionaryAsync(x => x.Key, x => x.Last, ct);
        var devices = (await _db.DevicePushSubscriptions.AsNoTracking()
            .Where(s => ids.Contains(s.UserId) && s.RevokedAtUtc == null)
            .Select(s => s.UserId).Distinct().ToListAsync(ct)).ToHashSet();

        // Plan names are looked up only for plans the chosen subscriptions actually reference. A
        // plan id with no matching row gives a null plan name.
        var planIds = subs.Values.Select(s => s.PlanId).Distinct().ToList();
        var plans = await _db.Plans.IgnoreQueryFilters().AsNoTracking()
            .Where(p => planIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        var today = _clock.TodayUtc();
        var now = _clock.GetUtcNow();

        var people = users.Select(u =>
        {
            var shop = shops.GetValueOrDefault(u.UserId);
            var sub = subs.GetValueOrDefault(u.UserId);

            // The subscription end date is the end of the *current period* for a paid
            // plan, because that is what renewal reminders key off.
            var subscriptionEnds = sub is { Status: not SubscriptionStatus.Trialing }
                ? sub.CurrentPeriodEndUtc ?? sub.TrialEndUtc
                : sub?.TrialEndUtc;

            // Days away from the app is a difference of calendar days; an account never
            // seen counts from when it was created.
            var days = lastSeen.TryGetValue(u.UserId, out var stamp)
                ? today.DayNumber - stamp.DayNumber
                : (int)(now - u.CreatedAtUtc).TotalDays;

            return new Person(
                $"u:{u.UserId:N}", u.UserId, null,
                u.FullName, u.Email, u.Phone,
                LanguageOf(u.PreferredLocale),
                u.CreatedAtUtc,
                u.MarketingUnsubscribedAtUtc != null,
                shop?.Id,
                shop?.Name,
                sub is null ? null : plans.GetValueOrDefault(sub.PlanId),
                subscriptionEnds,
                devices.Contains(u.UserId),
                Math.Max(0, days),
                u.Verified);
        })
        .Where(p => MatchAccount(p, sel, now))
        .ToList();

        return people;
    }

    private bool MatchAccount(Person p, PlatformAudienceSelector sel, DateTimeOffset now)
    {
        if (sel.RequireEmail && p.Email is null) return false;
        if (sel.RequirePhone && p.Phone is null) return false;
        if (sel.WithoutShop && p.BusinessId is not null) return false;
        // Shop-aware placeholders need a shop to render.
        if (sel.RequireShop && p.BusinessId is null) return false;
        // Only checks that the account has some plan name. The selector's plan id is not compared
        // with the subscription's plan here.
        if (sel.PlanId is not null && p.PlanName is null) return false;

        // "Activated" means the account has a business.
        if (sel.Activated is not null)
        {
            var activated = p.BusinessId is not null;
            if (sel.Activated.Value && !activated) return false;
            if (!sel.Activated.Value && activated) return false;
        }

        if (sel.NewSinceHours is not null)
        {
            var since = _clock.CutoffHours(MarketingOptions.Keys.NewSinceHoursMax, MarketingOptions.Defaults.NewSinceHoursMax, sel.NewSinceHours.Value);
            if (p.CreatedAtUtc < since) return false;
        }

        // StaleDays bounds both directions: at least that old, and not older than the
        // soft-archive horizon. Anything past the horizon belongs to a different
        // lifecycle (re-engagement), not to a trial-nudge campaign targeting the age.
        if (sel.StaleDays is not null)
        {
            var since = _clock.CutoffDays(MarketingOptions.Keys.LeadStaleDaysMax, MarketingOptions.Defaults.LeadStaleDaysMax, sel.StaleDays.Value);
            // StaleDays keeps accounts created at or before this cutoff. A newer account fails. An
            // account created exactly at the cutoff still matches.
            if (p.CreatedAtUtc > since) return false;

            var archiveAfter = _clock.CutoffDays(MarketingOptions.Keys.ArchiveAfterDaysMax, MarketingOptions.Defaults.ArchiveAfterDaysMax);
            // Keeps only accounts created after the archive horizon. An account created before the
            // horizon drops out even though it passes the StaleDays check above.
            if (p.CreatedAtUtc < archiveAfter) return false;
        }

        if (sel.SubscriptionEndsWithinDays is not null)
        {
            if (p.SubscriptionEnds is null) return false;
            // The upper bound is now plus the given days. There is no lower bound, so an end date
            // in the past still passes.
            if (p.SubscriptionEnds > _clock.DaysFromNow(sel.SubscriptionEndsWithinDays.Value)) return false;
            // An already-ended subscription still matches - an overdue account is the
            // one a renewal campaign most needs to reach.
        }

        // Bounds the renewal target the same way a lead campaign is bounded: a
        // subscription that ended months ago belongs to a re-engagement campaign, and
        // letting the two collide would put one person on two unrelated sequences.
        if (sel.SubscriptionEndedWithinDays is not null)
        {
            if (p.SubscriptionEnds is null) return false;
            // Only subscriptions that have already ended qualify. A future end date belongs to the
            // SubscriptionEndsWithinDays filter.
            if (p.SubscriptionEnds > _clock.GetUtcNow()) return false;
            if (p.SubscriptionEnds < _clock.DaysAgo(sel.SubscriptionEndedWithinDays.Value)) return false;
        }

        // Filters on whether the account has a working push endpoint.
        if (sel.SubscribedToDevice is not null && p.SubscribedToDevice != sel.SubscribedToDevice.Value) return false;

        if (sel.InactiveForDays is not null)
        {
            // InactiveDays is already at least 1, so the selector's own value is not used here. It
            // only switches this filter on, and the threshold comes from options.
            var days = Math.Max(1, InactiveDays);
            if (p.DaysInactive < days) return false;
        }

        return true;
    }
}
