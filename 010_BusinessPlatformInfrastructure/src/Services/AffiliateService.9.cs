using BusinessPlatform.Application.Common.Interfaces;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AffiliateService : IAffiliateService
{
    public Task<Affiliate?> GetByUserAsync(Guid userId, CancellationToken ct = default) =>
        _db.Affiliates.FirstOrDefaultAsync(a => a.UserId == userId, ct);

    public async Task<IReadOnlyList<AffiliateCustomerHitDto>> GetCustomerTrendAsync(Guid userId, int days, CancellationToken ct = default)
    {
        // Out-of-range requests are pulled into 7 to 90 days, so the result always has between 7
        // and 90 entries.
        var clamped = Math.Clamp(days, 7, 90);
        var to = DateTimeOffset.UtcNow;
        // The window includes today. For example, days = 30 starts at midnight 29 days back and
        // yields 30 days.
        var from = to.AddDays(-(clamped - 1)).Date;
        var affiliate = await _db.Affiliates.AsNoTracking().FirstOrDefaultAsync(a => a.UserId == userId, ct);
        if (affiliate is null) return [];

        var rows = await _db.AffiliateClicks.AsNoTracking()
            .Where(c => c.AffiliateId == affiliate.Id && c.ClickedAtUtc >= from.ToUniversalTime())
            .Select(c => new { c.ClickedAtUtc, c.UaHash, c.DeviceCookie })
            .ToListAsync(ct);

        var buckets = new Dictionary<DateOnly, int>();
        var seenDevice = new Dictionary<DateOnly, HashSet<string>>();
        foreach (var r in rows)
        {
            var day = DateOnly.FromDateTime(r.ClickedAtUtc.UtcDateTime);
            // Clicks with neither a cookie nor a hash share one key, so they count as one visitor
            // per day.
            var key = r.DeviceCookie ?? r.UaHash ?? "";
            if (!seenDevice.TryGetValue(day, out var seen)) { seen = []; seenDevice[day] = seen; }
            // A visitor counts once per day. The same device seen on two days counts on both.
            if (!seen.Add(key)) continue;
            buckets[day] = buckets.GetValueOrDefault(day) + 1;
        }

        // Days with no clicks still appear, with a count of 0.
        return Enumerable.Range(0, clamped)
            .Select(i => DateOnly.FromDateTime(from.AddDays(i)))
            .Select(d => new AffiliateCustomerHitDto(
                new DateTimeOffset(d.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero),
                buckets.GetValueOrDefault(d)
            ))
            .ToList();
    }

    public async Task<AffiliateBalanceDto> GetBalanceAsync(Affiliate affiliate, AffiliateProgramSettingsDto terms, CancellationToken ct = default)
    {
        var now = DateTimeOffset.UtcNow;
        var buckets = await _db.AffiliateCommissions.AsNoTracking()
            .Where(c => c.AffiliateId == affiliate.Id && c.Status == AffiliateCommissionStatus.Earned)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Lifetime = g.Sum(c => c.Amount),
                Matured  = g.Sum(c => c.MaturesAtUtc <= now ? c.Amount : 0m)
            })
            .SingleOrDefaultAsync(ct);

        // The nullable cast makes an empty sum come back as null, which becomes 0.
        var paidOut = await _db.AffiliatePayouts.AsNoTracking()
            .Where(p => p.AffiliateId == affiliate.Id && p.Status != AffiliatePayoutStatus.Failed)
            .SumAsync(p => (decimal?)p.Amount, ct) ?? 0m;

        var lifetime  = buckets?.Lifetime ?? 0m;
        var matured   = buckets?.Matured  ?? 0m;
        // Payouts can exceed matured earnings, so this is floored at zero. For example, matured
        // 100 and paid 120 gives 0.
        var available = Math.Round(Math.Max(0m, matured - paidOut), 2);
        var pending   = Math.Round(lifetime - matured, 2);
        var paid      = Math.Round(paidOut, 2);
        var life      = Math.Round(lifetime, 2);

        // A per-affiliate minimum overrides the programme-wide one.
        var threshold = affiliate.MinPayoutAmount ?? terms.MinPayoutAmount;
        var currency  = await CurrencyAsync(ct);
        return new AffiliateBalanceDto(available, pending, paid, life, threshold, currency);
    }
}
