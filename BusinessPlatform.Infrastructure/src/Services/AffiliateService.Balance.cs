/*
 * Computes an affiliate's commission balance. One grouped query totals accrued commissions into
 * lifetime and matured sums, and a second sums payouts that are not rejected. Their difference
 * gives the withdrawable amount, which is returned with the payout threshold and currency.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AffiliateService : IAffiliateService
{
    /// <summary>
    /// Yields null when the user has no affiliate record.
    /// </summary>
    public Task<Affiliate?> GetByUserAsync(Guid userId, CancellationToken ct = default) =>
        _db.Affiliates.FirstOrDefaultAsync(a => a.UserId == userId, ct);

    public async Task<AffiliateBalanceDto> GetBalanceAsync(Affiliate affiliate, AffiliateProgramSettingsDto terms, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        // Grouping on a constant folds every matching row into one group, so both sums come from a
        // single query; with no accrued rows the result is null.
        var buckets = await _db.AffiliateCommissions.AsNoTracking()
            .Where(c => c.AffiliateId == affiliate.Id && c.Status == CommissionStatus.Accrued)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Lifetime = g.Sum(c => c.Amount),
                Matured  = g.Sum(c => c.MaturesAtUtc <= now ? c.Amount : 0m)
            })
            .SingleOrDefaultAsync(ct);

        var paidOut = await _db.AffiliatePayouts.AsNoTracking()
            .Where(p => p.AffiliateId == affiliate.Id && p.Status != PayoutStatus.Rejected)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

        var lifetime  = buckets?.Lifetime ?? 0m;
        var matured   = buckets?.Matured  ?? 0m;
        // Clamped at zero, so matured 100 with 120 paid gives 0 rather than -20; pending ignores
        // payouts.
        var available = Math.Round(Math.Max(0m, matured - paidOut), 2);
        var pending   = Math.Round(lifetime - matured, 2);
        var paid      = Math.Round(paidOut, 2);
        var life      = Math.Round(lifetime, 2);

        // A per-affiliate minimum, when set, overrides the program default.
        var threshold = affiliate.MinPayoutAmount ?? terms.MinPayoutAmount;
        var currency  = await CurrencyAsync(ct);
        return new AffiliateBalanceDto(available, pending, paid, life, threshold, currency);
    }
}
