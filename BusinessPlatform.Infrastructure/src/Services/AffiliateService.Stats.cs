/*
 * Builds an affiliate's statistics from three read-only queries. The first sums daily click rows
 * overall and over a 30-day window, and the second counts referrals overall and those with a
 * conversion time. The third counts referrals whose referred user owns an active subscription, and
 * any missing aggregate defaults to zero.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AffiliateService : IAffiliateService
{
    /// <summary>Totals + last-30-business-day clicks, plus referral, conversion and subscription counts.</summary>
    public async Task<AffiliateStatsDto> GetStatsAsync(Guid affiliateId, CancellationToken ct)
    {
        var today = TodayInBusinessZone();
        // The window includes today, so going back 29 days spans 30 days.
        var since = today.AddDays(-29);

        // Grouping on a constant folds all rows into one group so both sums come from one query;
        // no rows yields null.
        var clickTotals = await _db.AffiliateClicksDaily.AsNoTracking()
            .Where(c => c.AffiliateId == affiliateId)
            .GroupBy(_ => 1)
            .Select(g => new { Total = g.Sum(c => c.Clicks), Last30 = g.Sum(c => c.Day >= since ? c.Clicks : 0) })
            .SingleOrDefaultAsync(ct);

        var refTotals = await _db.AffiliateReferrals.AsNoTracking()
            .Where(r => r.AffiliateId == affiliateId)
            .GroupBy(_ => 1)
            .Select(g => new { Total = g.Count(), Converted = g.Count(r => r.ConvertedAtUtc != null) })
            .SingleOrDefaultAsync(ct);

        // A referral matching several active subscriptions is counted once per subscription.
        var activeOwners = from r in _db.AffiliateReferrals.AsNoTracking()
                           join s in _db.Subscriptions.AsNoTracking()
                               on r.ReferredUserId equals s.OwnerUserId
                           where r.AffiliateId == affiliateId && s.Status == SubscriptionStatus.Active
                           select r.Id;
        var converted = await activeOwners.CountAsync(ct);

        var total = refTotals?.Total ?? 0;
        var paid = refTotals?.Converted ?? 0;
        // The rate is paid divided by total as a percentage with one decimal, so 3 of 8 gives
        // 37.5; zero referrals gives 0 instead of dividing by zero.
        return new AffiliateStatsDto(
            clickTotals?.Last30 ?? 0,
            clickTotals?.Total ?? 0,
            total,
            paid,
            converted,
            total == 0 ? 0m : Math.Round((decimal)paid * 100m / total, 1));
    }
}
