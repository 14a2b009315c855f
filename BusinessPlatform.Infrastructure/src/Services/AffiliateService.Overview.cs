/*
 * Builds an affiliate-program dashboard summary from several aggregate queries that run one after
 * another on _db: affiliate counts by status, referral and conversion counts, accrued commission
 * totals, payout totals and a top-five earner list. Each aggregate groups every row under one
 * constant key, so the database returns a single row, or none when the filtered set is empty. The
 * earner list then gets names and referral counts from separate lookups keyed by affiliate id.
 * Finally everything is rounded and packed into one DTO with the currency from CurrencyAsync.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AffiliateService : IAffiliateService
{
    public async Task<AffiliateOverviewDto> GetOverviewAsync(CancellationToken ct)
    {
        // Captured once so the maturity comparison in the commission query uses a single cutoff.
        var now = DateTimeOffset.UtcNow;

        // The constant key puts all affiliates in one group, so the three counts come back in one
        // round trip; with no affiliates SingleOrDefaultAsync yields null.
        var counts = await _db.Affiliates
            .AsNoTracking()
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Total = g.Count(),
                Active = g.Count(a => a.Status == AffiliateStatus.Approved),
                Pending = g.Count(a => a.Status == AffiliateStatus.Pending)
            })
            .SingleOrDefaultAsync(ct);

        var referrals = await _db.AffiliateReferrals
            .AsNoTracking()
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Total = g.Count(),
                Converted = g.Count(r => r.ConvertedAtUtc != null)
            })
            .SingleOrDefaultAsync(ct);

        // Only commissions in Accrued status count toward these sums; other statuses add nothing.
        var commissions = await _db.AffiliateCommissions
            .AsNoTracking()
            .Where(c => c.Status == CommissionStatus.Accrued)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Accrued = g.Sum(c => c.Amount),
                Revenue = g.Sum(c => c.BaseAmount),
                Matured = g.Sum(c => c.MaturesAtUtc <= now ? c.Amount : 0m)
            })
            .SingleOrDefaultAsync(ct);

        // Rejected payouts are dropped; Requested and Approved together count as pending. For
        // example, payouts of 40 Paid, 25 Requested and 10 Approved give Paid 40, PendingCount 2
        // and PendingAmount 35.
        var payouts = await _db.AffiliatePayouts
            .AsNoTracking()
            .Where(p => p.Status != PayoutStatus.Rejected)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Paid = g.Sum(p => p.Status == PayoutStatus.Paid ? p.Amount : 0m),
                PendingCount = g.Count(p => p.Status == PayoutStatus.Requested
                    || p.Status == PayoutStatus.Approved),
                PendingAmount = g.Sum(p => p.Status == PayoutStatus.Requested
                    || p.Status == PayoutStatus.Approved ? p.Amount : 0m)
            })
            .SingleOrDefaultAsync(ct);

        // Ranks affiliates by their summed accrued commission, highest first, keeping at most
        // five.
        var topEarnersRaw = await _db.AffiliateCommissions
            .AsNoTracking()
            .Where(c => c.Status == CommissionStatus.Accrued)
            .GroupBy(c => c.AffiliateId)
            .Select(g => new
            {
                AffiliateId = g.Key,
                Earned = g.Sum(c => c.Amount),
                Revenue = g.Sum(c => c.BaseAmount)
            })
            .OrderByDescending(x => x.Earned)
            .Take(5)
            .ToListAsync(ct);

        var topIds = topEarnersRaw.Select(x => x.AffiliateId).ToList();

        // separate lookups — joining referrals + commissions inside the same
        // projection would multiply rows since both are 1:N child sets.
        var names = await _db.Affiliates
            .AsNoTracking()
            .Where(a => topIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => a.Name, ct);

        var refCounts = await _db.AffiliateReferrals
            .AsNoTracking()
            .Where(r => topIds.Contains(r.AffiliateId))
            .GroupBy(r => r.AffiliateId)
            .Select(g => new
            {
                AffiliateId = g.Key,
                Total = g.Count(),
                Converted = g.Count(r => r.ConvertedAtUtc != null)
            })
            .ToDictionaryAsync(x => x.AffiliateId, ct);

        var topEarners = topEarnersRaw
            .Select(x =>
            {
                // An affiliate with no referrals has no entry here, so refs stays null and both
                // counts fall back to 0; a missing name becomes an empty string.
                refCounts.TryGetValue(x.AffiliateId, out var refs);
                return new AffiliateLeaderRowDto(
                    x.AffiliateId,
                    names.GetValueOrDefault(x.AffiliateId) ?? "",
                    refs?.Total ?? 0,
                    refs?.Converted ?? 0,
                    x.Revenue,
                    x.Earned);
            })
            .ToList();

        // A null aggregate means the table was empty, so each total defaults to zero.
        var totalReferrals = referrals?.Total ?? 0;
        var convertedReferrals = referrals?.Converted ?? 0;

        var accrued = commissions?.Accrued ?? 0m;
        var paid = payouts?.Paid ?? 0m;

        // The rate is a percentage to one decimal, e.g. 3 of 8 converted gives 300/8 = 37.5.
        // Outstanding is accrued minus paid, e.g. 120.50 - 40 = 80.50. Decimal Math.Round rounds
        // midpoints to even.
        return new AffiliateOverviewDto(
            TotalAffiliates: counts?.Total ?? 0,
            ActiveAffiliates: counts?.Active ?? 0,
            PendingApplications: counts?.Pending ?? 0,
            Referrals: totalReferrals,
            ConvertedReferrals: convertedReferrals,
            ConversionRate: totalReferrals == 0
                ? 0m
                : Math.Round(convertedReferrals * 100m / totalReferrals, 1),
            RevenueFromAffiliates: Math.Round(commissions?.Revenue ?? 0m, 2),
            CommissionAccrued: Math.Round(accrued, 2),
            CommissionOutstanding: Math.Round(accrued - paid, 2),
            CommissionPaid: Math.Round(paid, 2),
            PendingPayouts: payouts?.PendingCount ?? 0,
            PendingPayoutAmount: Math.Round(payouts?.PendingAmount ?? 0m, 2),
            CurrencyCode: await CurrencyAsync(ct),
            TopAffiliates: topEarners);
    }
}
