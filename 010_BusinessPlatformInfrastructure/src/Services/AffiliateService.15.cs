using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Affiliate analytics, aggregated in the database (few queries, no N+1).</summary>
public sealed partial class AffiliateService : IAffiliateService
{
    /// <summary>
    /// Per-affiliate figures; an affiliate with no rows in any source gets 0, 0 and 0m rather than
    /// being left out.
    /// </summary>
    private sealed record Totals(long Clicks, int Signups, decimal PendingBalance);

    /// <summary>
    /// Four grouped queries serve every id at once, however many ids are passed; duplicate ids make
    /// ToDictionary throw.
    /// </summary>
    private async Task<Dictionary<Guid, Totals>> GetTotalsAsync(IReadOnlyList<Guid> ids, CancellationToken ct = default)
    {
        // Captured once so a single cut-off applies throughout the call.
        var now = DateTimeOffset.UtcNow;

        var referrals = await _db.AffiliateReferrals.AsNoTracking()
            .Where(r => ids.Contains(r.AffiliateId))
            .GroupBy(r => r.AffiliateId)
            .Select(g => new { Id = g.Key, Total = g.Count(), Converted = g.Count(r => r.ConvertedAtUtc != null) })
            .ToDictionaryAsync(x => x.Id, x => x, ct);

        var earnings = await _db.AffiliateCommissions.AsNoTracking()
            .Where(c => ids.Contains(c.AffiliateId) && c.Status == CommissionStatus.Pending)
            .GroupBy(c => c.AffiliateId)
            .Select(g => new
            {
                Id = g.Key,
                Lifetime = g.Sum(c => c.Amount),
                Matured = g.Sum(c => c.MaturesAtUtc <= now ? c.Amount : 0)
            })
            .ToDictionaryAsync(x => x.Id, x => x, ct);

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

        // Sources with no rows for an id contribute zero, so the balance never comes from a
        // missing entry.
        return ids.ToDictionary(id => id, id =>
        {
            referrals.TryGetValue(id, out var r);
            earnings.TryGetValue(id, out var e);
            payouts.TryGetValue(id, out var p);
            var lifetime = e?.Lifetime ?? 0m;
            var withdrawn = p?.Withdrawn ?? 0m;

            // Negative differences are clamped: 100m pending with 150m in non-rejected payouts
            // yields 0m, not -50m.
            return new Totals(
                clicks.GetValueOrDefault(id),
                r?.Total ?? 0,
                Math.Max(0m, lifetime - withdrawn));
        });
    }
}
