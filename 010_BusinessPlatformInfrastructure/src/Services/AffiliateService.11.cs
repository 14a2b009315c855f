using BusinessPlatform.Application.Common.Errors;
using BusinessPlatform.Application.Configuration;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AffiliateService : IAffiliateService
{
    public async Task<AffiliateOverviewDto> GetOverviewAsync(CancellationToken ct)
    {
        // Captured once so every matured check compares against the same instant.
        var now = DateTimeOffset.UtcNow;

        // GroupBy on a constant folds the whole table into one aggregate row; an empty table
        // yields no group, so SingleOrDefault returns null and the counts fall back to zero below.
        var counts = await _db.Affiliates
            .AsNoTracking()
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Total = g.Count(),
                Active = g.Count(a => a.Status == AffiliateStatusConstants.Active),
                Pending = g.Count(a => a.Status == AffiliateStatusConstants.Pending)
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

        // Only Accrued commissions count, so Accrued, Revenue and Matured cover the same rows;
        // Matured sums just the amounts whose MaturesAtUtc is at or before now.
        var commissions = await _db.AffiliateCommissions
            .AsNoTracking()
            .Where(c => c.Status == AffiliateCommissionStatusConstants.Accrued)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Accrued = g.Sum(c => c.Amount),
                Revenue = g.Sum(c => c.BaseAmount),
                Matured = g.Sum(c => c.MaturesAtUtc <= now ? c.Amount : 0m)
            })
            .SingleOrDefaultAsync(ct);

        // Rejected payouts are excluded before summing, so they never count as paid or pending;
        // pending means Requested or Approved only.
        var payouts = await _db.AffiliatePayouts
            .AsNoTracking()
            .Where(p => p.Status != AffiliatePayoutStatusConstants.Rejected)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Paid = g.Sum(p => p.Status == AffiliatePayoutStatusConstants.Paid ? p.Amount : 0m),
                PendingCount = g.Count(p => p.Status == AffiliatePayoutStatusConstants.Requested
                    || p.Status == AffiliatePayoutStatusConstants.Approved),
                PendingAmount = g.Sum(p => p.Status == AffiliatePayoutStatusConstants.Requested
                    || p.Status == AffiliatePayoutStatusConstants.Approved ? p.Amount : 0m)
            })
            .SingleOrDefaultAsync(ct);

        // Top five by earned accrued commission; ties at the cutoff have no secondary order, so
        // which partner is kept can vary between runs.
        var topEarnersRaw = await _db.AffiliateCommissions
            .AsNoTracking()
            .Where(c => c.Status == AffiliateCommissionStatusConstants.Accrued)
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
            .ToDictionaryAsync(a => a.Id, a => a.Code, ct);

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
                // A top earner with no referrals gets no dictionary entry, leaving refs null so
                // both counts report zero.
                refCounts.TryGetValue(x.AffiliateId, out var refs);
                return new AffiliateLeaderRowDto(
                    x.AffiliateId,
                    names.GetValueOrDefault(x.AffiliateId) ?? "",
                    x.Earned,
                    x.Revenue,
                    refs?.Total ?? 0,
                    refs?.Converted ?? 0);
            })
            .ToList();

        // Null means the referrals table had no rows.
        var totalReferrals = referrals?.Total ?? 0;
        var convertedReferrals = referrals?.Converted ?? 0;

        var accrued = commissions?.Accrued ?? 0m;
        var paid = payouts?.Paid ?? 0m;

        return new AffiliateOverviewDto(
            TotalAffiliates: counts?.Total ?? 0,
            ActiveAffiliates: counts?.Active ?? 0,
            PendingAffiliates: counts?.Pending ?? 0,
            TotalReferrals: totalReferrals,
            ConvertedReferrals: convertedReferrals,
            ConversionRatePct: totalReferrals == 0
                ? 0m
                : Math.Round(convertedReferrals * 100m / totalReferrals, 1),
            RevenueGeneratedUah: Math.Round(commissions?.Revenue ?? 0m, 2),
            CommissionAccruedUah: Math.Round(accrued, 2),
            CommissionPendingUah: Math.Round(accrued - paid, 2),
            CommissionPaidUah: Math.Round(paid, 2),
            PendingPayoutCount: payouts?.PendingCount ?? 0,
            PendingPayoutUah: Math.Round(payouts?.PendingAmount ?? 0m, 2),
            Currency: await CurrencyAsync(ct),
            TopEarners: topEarners);
    }
}
