using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Services;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Referrer commission rules (percent per service category) and line commission amounts.
/// </summary>
internal static class ReferralCommission
{
    /// <summary>
    /// Percent for a category: that category's rule if one exists, otherwise the
    /// tenant-wide (no-category) default rule, otherwise 0.
    /// </summary>
    public static decimal PercentFor(IReadOnlyList<ReferrerCommissionRule> rules, Guid categoryId)
        => rules.FirstOrDefault(r => r.CategoryId == categoryId)?.Percent
        ?? rules.FirstOrDefault(r => r.CategoryId is null)?.Percent
        ?? 0m;

    /// <summary>Line commission for a line subtotal at a given percent (1 → 11.08 for 1,108).</summary>
    public static decimal Amount(decimal lineSubTotal, decimal percent)
        => Math.Round(lineSubTotal * percent / 100m, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Commission earned per person from non-cancelled orders: provider commission on the
    /// lines they served plus referral commission on the lines they referred. When
    /// <paramref name="only"/> is set, only that person's totals are computed.
    /// </summary>
    public static async Task<Dictionary<Guid, decimal>> EarnedAsync(
        AppDbContext db, Guid? only, CancellationToken ct)
    {
        // Provider commission per provider, counting only lines with a positive amount whose
        // invoice exists and is not cancelled; the invoice check runs in the database as a
        // correlated subquery.
        var server = await db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.ServiceProviderId != null
                     && l.CommissionAmount > 0
                     && (only == null || l.ServiceProviderId == only)
                     && db.SalesInvoices.Any(i => i.Id == l.SalesInvoiceId && i.Status != DocumentStatus.Cancelled))
            .GroupBy(l => l.ServiceProviderId)
            .Select(g => new { ProviderId = g.Key!.Value, Amount = g.Sum(x => x.CommissionAmount) })
            .ToListAsync(ct);

        // Referral commission per referrer, filtered the same way; the key is named ProviderId
        // only so both lists merge through the same loop below.
        var referrer = await db.SalesInvoiceLines.AsNoTracking()
            .Where(l => l.ReferrerId != null
                     && l.ReferrerCommission > 0
                     && (only == null || l.ReferrerId == only)
                     && db.SalesInvoices.Any(i => i.Id == l.SalesInvoiceId && i.Status != DocumentStatus.Cancelled))
            .GroupBy(l => l.ReferrerId)
            .Select(g => new { ProviderId = g.Key!.Value, Amount = g.Sum(x => x.ReferrerCommission) })
            .ToListAsync(ct);

        // A person who both served and referred lines gets one entry holding the sum of both
        // totals; people with no positive commission on a non-cancelled invoice get no entry at
        // all.
        var map = new Dictionary<Guid, decimal>();
        // GetValueOrDefault yields 0 for a new key, so the first add just stores the amount.
        foreach (var s in server) map[s.ProviderId] = map.GetValueOrDefault(s.ProviderId) + s.Amount;
        foreach (var r in referrer) map[r.ProviderId] = map.GetValueOrDefault(r.ProviderId) + r.Amount;
        return map;
    }
}
