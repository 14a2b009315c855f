/*
 * Builds one customer summary for each given account. It loads, in batch for all account user ids,
 * the owner's business name, one subscription with its plan name, the sum and count of that
 * subscription's payments, and any affiliate referral. Each lookup becomes a dictionary keyed by
 * user id or subscription id. The final projection merges them in input order and leaves a field
 * null or zero when a lookup has no entry.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AffiliateService : IAffiliateService
{
    public async Task<IReadOnlyList<AffiliateCustomerHitDto>> DescribeAccountsAsync(
        IReadOnlyList<AccountIdentityDto> accounts, CancellationToken ct)
    {
        // An empty input returns an empty list without querying the database.
        if (accounts.Count == 0) return [];

        var ids = accounts.Select(a => a.UserId).ToList();

        // Global query filters are bypassed, so deleted rows are excluded by hand. When an owner
        // has several businesses, the name of the earliest-created one is used.
        var businessByOwner = (await _db.Businesses.AsNoTracking().IgnoreQueryFilters()
                .Where(b => !b.IsDeleted && ids.Contains(b.OwnerUserId))
                .Select(b => new { b.OwnerUserId, b.Name, b.CreatedAtUtc })
                .ToListAsync(ct))
            .GroupBy(b => b.OwnerUserId)
            .ToDictionary(g => g.Key, g => g.OrderBy(x => x.CreatedAtUtc).First().Name);

        // Grouping keeps one subscription per owner. The query sets no order, so which row is kept
        // when an owner has several is not fixed by this code.
        var subs = (await _db.Subscriptions.AsNoTracking()
                .Join(_db.Plans.AsNoTracking(), s => s.PlanId, p => p.Id, (s, p) => new { s, p })
                .Where(x => ids.Contains(x.s.OwnerUserId))
                .Select(x => new { x.s.OwnerUserId, x.s.Id, x.s.Status, PlanName = x.p.Name })
                .ToListAsync(ct))
            .GroupBy(x => x.OwnerUserId)
            .ToDictionary(g => g.Key, g => g.First());

        var subIds = subs.Values.Select(s => s.Id).ToList();
        var paid = new Dictionary<Guid, (decimal Total, int Count)>();
        // Skips the payment query when no account has a subscription.
        if (subIds.Count > 0)
        {
            // Sums and counts, per subscription, only the payments whose status casts to 1. For
            // example, two such payments of 10 and 15 give (25, 2).
            var payGroups = await _db.SubscriptionPayments.AsNoTracking()
                .Where(p => subIds.Contains(p.SubscriptionId) && (int)p.Status == 1)
                .GroupBy(p => p.SubscriptionId)
                .Select(g => new { SubscriptionId = g.Key, Total = g.Sum(x => x.Amount), Count = g.Count() })
                .ToListAsync(ct);
            foreach (var pg in payGroups)
                paid[pg.SubscriptionId] = (pg.Total, pg.Count);
        }

        // Expects at most one referral per referred user, because a duplicate key makes
        // ToDictionaryAsync throw.
        var referrals = await _db.AffiliateReferrals.AsNoTracking()
            .Join(_db.Affiliates.AsNoTracking(), r => r.AffiliateId, a => a.Id, (r, a) => new { r, a })
            .Where(x => ids.Contains(x.r.ReferredUserId))
            .Select(x => new { x.r.ReferredUserId, x.r.AffiliateId, x.a.Name })
            .ToDictionaryAsync(x => x.ReferredUserId, x => x, ct);

        return [.. accounts.Select(a =>
        {
            businessByOwner.TryGetValue(a.UserId, out var businessName);
            string? planName = null;
            SubscriptionStatus? subStatus = null;
            decimal totalPaid = 0;
            int paymentCount = 0;
            Guid? affiliateId = null;
            string? affiliateName = null;

            if (subs.TryGetValue(a.UserId, out var s))
            {
                planName = s.PlanName;
                subStatus = s.Status;
                // A subscription with no matching payments leaves the total and count at 0.
                if (paid.TryGetValue(s.Id, out var pg))
                {
                    totalPaid = pg.Total;
                    paymentCount = pg.Count;
                }
            }

            if (referrals.TryGetValue(a.UserId, out var r))
            {
                affiliateId = r.AffiliateId;
                affiliateName = r.Name;
            }

            return new AffiliateCustomerHitDto(
                a.UserId, a.Email, a.Name,
                businessName, subStatus, planName,
                totalPaid, paymentCount,
                affiliateId, affiliateName, false);
        })];
    }
}
