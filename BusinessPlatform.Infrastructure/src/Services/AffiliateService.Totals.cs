/*
 * Builds per-affiliate totals for a list of affiliate ids from referrals, accrued commissions,
 * non-rejected payouts and daily click counts. Each source is grouped by affiliate in its own
 * query and loaded into a dictionary keyed by affiliate id. Those dictionaries are then merged
 * into one Totals per requested id, with zero for any source that has no rows.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Affiliate analytics, aggregated in the database (few queries, no N+1).</summary>
public sealed partial class AffiliateService : IAffiliateService
{
    /// <summary>
    /// Duplicate ids make the final ids.ToDictionary throw.
    /// </summary>
    private async Task<Dictionary<Guid, Totals>> LoadTotalsAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default)
    {
        // Captured once so that every commission is compared against the same maturity cutoff.
        var now = DateTimeOffset.UtcNow;

        var referrals = await _db.AffiliateReferrals.AsNoTracking()
            .Where(r => ids.Contains(r.AffiliateId))
            .GroupBy(r => r.AffiliateId)
            .Select(g => new { Id = g.Key, Total = g.Count(), Converted = g.Count(r => r.ConvertedAtUtc != null) })
            .ToDictionaryAsync(x => x.Id, x => x, ct);

        // Matured counts only amounts whose MaturesAtUtc is at or before now. For example, 10 due
        // yesterday plus 5 due tomorrow give Lifetime 15 and Matured 10.
        var earnings = await _db.AffiliateCommissions.AsNoTracking()
            .Where(c => ids.Contains(c.AffiliateId) && c.Status == CommissionStatus.Accrued)
            .GroupBy(c => c.AffiliateId)
            .Select(g => new
            {
                Id = g.Key,
                Lifetime = g.Sum(c => c.Amount),
                Matured = g.Sum(c => c.MaturesAtUtc <= now ? c.Amount : 0)
            })
            .ToDictionaryAsync(x => x.Id, x => x, ct);

        // Withdrawn includes pending payouts, while Paid counts only those with Paid status.
        var payouts = await _db.AffiliatePayouts.AsNoTracking()
            .Where(p => ids.Contains(p.AffiliateId) && p.Status != PayoutStatus.Rejected)
            .GroupBy(p => p.AffiliateId)
            .Select(g => new
            {
                Id = g.Key,
                Withdrawn = g.Sum(p => p.Amount),
                Paid = g.Sum(p => p.Status == PayoutStatus.Paid ? p.Amount : 0)
            })
            .ToDictionaryAsync(x => x.Id, x => x, ct);

        var clicks = await _db.AffiliateClicksDaily.AsNoTracking()
            .Where(c => ids.Contains(c.AffiliateId))
            .GroupBy(c => c.AffiliateId)
            .Select(g => new { Id = g.Key, Clicks = g.Sum(c => c.Clicks) })
            .ToDictionaryAsync(x => x.Id, x => x.Clicks, ct);

        return ids.ToDictionary(id => id, id =>
        {
            // A missing id leaves the value null, and the ?? fallbacks below turn that into zero.
            referrals.TryGetValue(id, out var r);
            earnings.TryGetValue(id, out var e);
            payouts.TryGetValue(id, out var p);
            // Raw figures; the callers clamp and round what they show.
            return new Totals(
                r?.Total ?? 0, r?.Converted ?? 0,
                e?.Lifetime ?? 0m, e?.Matured ?? 0m,
                p?.Withdrawn ?? 0m, p?.Paid ?? 0m,
                clicks.GetValueOrDefault(id));
        });
    }
}
