/*
 * Builds a month-by-month revenue series ending at the current month. It loads verified
 * subscription payments, verified licence payments and accrued affiliate commissions from the
 * window start onward, then groups them in memory by calendar year and month. A final loop walks
 * every month in the window in order, so months with no rows still appear with zero values.
 */
using BusinessPlatform.Application.Subscriptions;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Subscriptions;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformAdminService : IPlatformAdminService
{
    public async Task<IReadOnlyList<RevenuePointDto>> GetRevenueAsync(int months,
        CancellationToken ct = default)
    {
        // Out-of-range counts fall back to 12. For example, months = 3 starts the window two
        // months before the current month start.
        if (months < 1 || months > 36) months = 12;
        var monthStart = PlatformClock.MonthStart(DateTimeOffset.UtcNow);
        var start = monthStart.AddMonths(-(months - 1));
        var since = start.ToUniversalTime();

        var payments = await _db.SubscriptionPayments.AsNoTracking()
            .Where(p => p.Status == Domain.Enums.PaymentVerificationStatus.Verified && p.ReviewedAtUtc >= since)
            .Select(p => new { p.ReviewedAtUtc, p.Amount, p.DiscountAmount })
            .ToListAsync(ct);
        // Only commissions linked to a subscription or desktop licence payment are counted.
        var commissions = await _db.AffiliateCommissions.AsNoTracking()
            .Where(c => (c.SubscriptionPaymentId != null || c.DesktopLicensePaymentId != null)
                        && c.Status == Domain.Enums.CommissionStatus.Accrued
                        && c.CreatedAtUtc >= since)
            .Select(c => new { c.CreatedAtUtc, c.Amount })
            .ToListAsync(ct);
        var licences = await LicenceMoney.Verified(_db)
            .Where(p => p.At >= since)
            .Select(p => new { ReviewedAtUtc = (DateTimeOffset?)p.At, p.Amount, DiscountAmount = p.Discount, p.IsSale })
            .ToListAsync(ct);

        // Revenue is amount minus discount. Subscription rows are marked IsSale = false, so only
        // licence sales add to Orders.
        var pointRows = payments
            .Select(p => new { p.ReviewedAtUtc, p.Amount, p.DiscountAmount, IsSale = false })
            .Concat(licences)
            .Where(p => p.ReviewedAtUtc != null)
            .GroupBy(p => (p.ReviewedAtUtc!.Value.Year, p.ReviewedAtUtc!.Value.Month))
            .ToDictionary(g => g.Key, g => (
                Revenue: g.Sum(p => p.Amount - p.DiscountAmount),
                Orders: g.Count(p => p.IsSale),
                Discount: g.Sum(p => p.DiscountAmount)));
        var commissionMap = commissions
            .GroupBy(c => (c.CreatedAtUtc.Year, c.CreatedAtUtc.Month))
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Amount));

        var result = new List<RevenuePointDto>(months);
        for (int i = 0; i < months; i++)
        {
            var m = start.AddMonths(i);
            // For a month with no rows, row stays the default tuple, giving zero revenue, orders
            // and discount. Commission also defaults to zero.
            pointRows.TryGetValue((m.Year, m.Month), out var row);
            result.Add(new RevenuePointDto(m.Year, m.Month,
                Math.Round(row.Revenue, 2), row.Orders, Math.Round(row.Discount, 2),
                Math.Round(commissionMap.GetValueOrDefault((m.Year, m.Month)), 2)));
        }
        return result;
    }
}
