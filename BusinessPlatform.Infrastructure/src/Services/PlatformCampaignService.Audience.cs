using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Accounts;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Marketing;
using BusinessPlatform.Domain.Notifications;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The comms stack's read on the platform's people; the matching works in <see cref="CampaignAudience"/>.
/// Two reads: a leads campaign reaches the sign-up leads, any other one reaches the accounts, which are
/// enriched with their business, subscription, push devices and last activity.
/// </summary>
public sealed partial class PlatformCampaignService : IPlatformCampaignService
{
    private async Task<(List<Person> People, int Total)> ListAsync(AudienceFilter f, DateTimeOffset now, int skip,
        int take, CancellationToken ct)
    {
        if (CampaignAudience.IsLeads(f))
        {
            // Leads only: no account to ride along on.
            var query = CampaignAudience.Leads(_db, f);
            // The count runs on the full filtered query before paging, so Total is the whole match
            // count whatever skip and take are.
            var total = await query.CountAsync(ct);
            // Id breaks ties on FirstSeenAtUtc, which keeps the order stable so no lead repeats or
            // goes missing between pages.
            var page = await query
                .OrderBy(l => l.FirstSeenAtUtc).ThenBy(l => l.Id).Skip(skip).Take(take)
                .Select(l => new
                {
                    l.Id, l.FullName, l.Email, l.Phone, l.Locale, l.FirstSeenAtUtc, l.MarketingUnsubscribedAtUtc
                })
                .ToListAsync(ct);
            // Lead keys use the "l:" prefix with the Guid in N format, while account keys use
            // "a:", so the two kinds of person never share a key.
            return (page.Select(l => new Person(
                $"l:{l.Id:N}", null, l.Id, l.FullName, l.Email, l.Phone, LanguageOf(l.Locale), l.FirstSeenAtUtc,
                l.MarketingUnsubscribedAtUtc is not null, null, null, null, null, false, null)).ToList(), total);
        }

        var profiles = CampaignAudience.Accounts(_db, f, now);
        var matched = await profiles.CountAsync(ct);
        // Page + enrichment for ≤ pageSize ids. UserId tiebreak → stable across pages.
        var rows = await profiles.OrderBy(p => p.CreatedAtUtc).ThenBy(p => p.UserId).Skip(skip).Take(take)
            .Select(p => new
            {
                p.UserId, p.FullName, p.Email, p.Phone, p.PreferredLocale, p.CreatedAtUtc,
                p.MarketingUnsubscribedAtUtc, Verified = p.PhoneVerifiedAtUtc != null
            })
            .ToListAsync(ct);
        var ids = rows.Select(p => p.UserId).ToList();
        // A page past the end still reports the match count. For example, skip 40 with 35 matches
        // returns an empty list and 35.
        if (ids.Count == 0) return ([], matched);

        // One hop per enrichment source, all keyed by those ≤ pageSize ids.
        var shops = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => !b.IsDeleted && ids.Contains(b.OwnerUserId))
            .Select(b => new { b.Id, b.OwnerUserId, b.Name, b.CreatedAtUtc })
            .ToListAsync(ct);
        // Query filters are switched off, so deleted businesses are left out here by hand. When an
        // owner has several businesses, the one with the latest CreatedAtUtc wins.
        var shopBy = shops.GroupBy(b => b.OwnerUserId).ToDictionary(g => g.Key, g => g.OrderByDescending(b => b.CreatedAtUtc).First());

        // Newest first → the first row per owner is the one the cell reads.
        var subs = await _db.Subscriptions.AsNoTracking()
            .Where(s => ids.Contains(s.OwnerUserId))
            .Select(s => new { s.OwnerUserId, s.PlanId, s.Status, s.TrialEndUtc, s.CurrentPeriodEndUtc, s.CreatedAtUtc })
            .ToListAsync(ct);
        // The latest subscription per owner is picked whatever its Status, so a lapsed plan can
        // still show.
        var subBy = subs.GroupBy(s => s.OwnerUserId).ToDictionary(g => g.Key, g => g.OrderByDescending(s => s.CreatedAtUtc).First());
        // Plan ids are de-duplicated so one query resolves every plan name on the page.
        var planIds = subBy.Values.Select(s => s.PlanId).Distinct().ToList();
        var plans = await _db.Plans.AsNoTracking().Where(p => planIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Account channels: a web push subscription or an Expo token.
        var devices = (await _db.PushSubscriptions.AsNoTracking().Where(s => ids.Contains(s.AegisUserId)).Select(s => s.AegisUserId)
            .Concat(_db.ExpoPushTokens.AsNoTracking().Where(t => ids.Contains(t.AegisUserId)).Select(t => t.AegisUserId))
            .Distinct().ToListAsync(ct)).ToHashSet();
        // Last activity is the greatest Day per user. Users with no activity rows get no entry
        // here.
        var lastSeen = await _db.ClientActivityDays.AsNoTracking().Where(a => ids.Contains(a.UserId))
            .GroupBy(a => a.UserId).Select(g => new { g.Key, Last = g.Max(a => a.Day) })
            .ToDictionaryAsync(x => x.Key, x => x.Last, ct);
        // Today is computed once, so every row on the page is measured against the same day.
        var today = PlatformClock.DayOf(now);

        return (rows.Select(p => Row(p.UserId, p.FullName, p.Email, p.Phone, p.PreferredLocale, p.CreatedAtUtc,
            p.MarketingUnsubscribedAtUtc, p.Verified)).ToList(), matched);

        Person Row(Guid id, string? name, string? email, string? phone, string? preferredLocale, DateTimeOffset createdAt,
            DateTimeOffset? unsubscribed, bool verified)
        {
            var b = shopBy.GetValueOrDefault(id);   // the newest active business, else none
            subBy.TryGetValue(id, out var sub);
            lastSeen.TryGetValue(id, out var d);
            // The subscription end is the end of the current period for a paid plan and the
            // trial end for a trial. The last argument is true only when the person has an email
            // and PhoneVerifiedAtUtc is set.
            return new Person(
                $"a:{id}", id, null, name, email, phone,
                LanguageOf(preferredLocale),
                createdAt,
                unsubscribed is not null,
                b?.Id, b?.Name, sub is null ? null : plans.GetValueOrDefault(sub.PlanId),
                sub is { Status: not SubscriptionStatus.Trialing } ? sub.CurrentPeriodEndUtc ?? sub.TrialEndUtc : sub?.TrialEndUtc,
                devices.Contains(id), DaysSince(d, today), email is not null && verified);
        }
    }
}
