/*
 * Builds an income report from verified subscription and desktop-licence payments plus accrued
 * affiliate commissions, both for a recent window of months and across all time. Windowed
 * subscription and licence payments are merged into one list of PaymentRow values and bucketed per
 * calendar month with PlatformClock.MonthOf. Each month is then summed by Totals, alongside that
 * month's commission. All-time figures come from separate aggregate queries with no date filter.
 * Affiliate payouts add settled and outstanding amounts.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Subscriptions;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformInsightsService : IPlatformInsightsService
{
    public async Task<PlatformIncomeReportDto> GetIncomeAsync(int months, CancellationToken ct)
    {
        // Out-of-range requests fall back to 12, so 0 or 40 both yield a twelve-month report.
        if (months is < 1 or > 36) months = 12;
        var now = DateTimeOffset.UtcNow;
        var start = PlatformClock.MonthStart(now);
        // The window begins months − 1 months before the current month start, so months = 3 covers
        // the current month and the two before it.
        var first = start.AddMonths(-(months - 1));
        var since = first.ToUniversalTime();

        // The ReviewedAtUtc >= since comparison excludes rows with a null review time, which is
        // why .Value is taken afterwards.
        var subQuery = _db.SubscriptionPayments.AsNoTracking()
            .Join(_db.Plans.AsNoTracking(), p => p.PlanId, pl => pl.Id, (p, pl) => new { p, pl })
            .Where(x => x.p.Status == PaymentVerificationStatus.Verified && x.p.ReviewedAtUtc >= since)
            .Select(x => new PaymentRow(
                x.p.ReviewedAtUtc!.Value, x.p.Amount, x.p.DiscountAmount, x.p.CreditApplied,
                x.p.WalletApplied, x.p.Provider, x.pl.Id, x.pl.Name, true));

        var rows = await subQuery.ToListAsync(ct);

        var licenceRows = await LicenceMoney.Verified(_db)
            .Where(p => p.At >= since)
            .ToListAsync(ct);
        // Licence payments are mapped into the same row shape, so the monthly and breakdown logic
        // treats both sources alike.
        rows.AddRange(licenceRows.Select(LicenceRow));

        // Commissions are bucketed by their own creation time, not by the review time of the
        // payment they came from.
        var commissions = await _db.AffiliateCommissions.AsNoTracking()
            .Where(c => (c.SubscriptionPaymentId != null || c.DesktopLicensePaymentId != null)
                     && c.Status == CommissionStatus.Accrued
                     && c.CreatedAtUtc >= since)
            .Select(c => new { c.CreatedAtUtc, c.Amount })
            .ToListAsync(ct);

        // Covers every verified subscription payment regardless of date. Grouping on a constant
        // yields a single aggregate row, or null when nothing matches, hence the ?? 0m fallbacks
        // below.
        var totalsByMonth = await _db.SubscriptionPayments.AsNoTracking()
            .Where(p => p.Status == PaymentVerificationStatus.Verified)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Collected = g.Sum(p => p.Amount),
                Discount = g.Sum(p => p.DiscountAmount),
                Credit = g.Sum(p => p.CreditApplied),
                Wallet = g.Sum(p => p.WalletApplied),
                Count = g.Count()
            })
            .SingleOrDefaultAsync(ct);

        // The sums include all verified licence money, but Count includes only rows flagged
        // IsSale.
        var licenceTotals = await LicenceMoney.Verified(_db)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Collected = g.Sum(p => p.Amount),
                Discount = g.Sum(p => p.Discount),
                Count = g.Count(p => p.IsSale)
            })
            .SingleOrDefaultAsync(ct);

        var commissionAll = await _db.AffiliateCommissions.AsNoTracking()
            .Where(c => (c.SubscriptionPaymentId != null || c.DesktopLicensePaymentId != null)
                     && c.Status == CommissionStatus.Accrued)
            .SumAsync(c => (decimal?)c.Amount, ct) ?? 0m;

        // Rejected payouts are ignored. Settled counts only Paid payouts, while Committed counts
        // every remaining one.
        var payoutTotals = await _db.AffiliatePayouts.AsNoTracking()
            .Where(p => p.Status != PayoutStatus.Rejected)
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Settled = g.Sum(p => p.Status == PayoutStatus.Paid ? p.Amount : 0m),
                Committed = g.Sum(p => p.Amount)
            })
            .SingleOrDefaultAsync(ct);

        var commissionByMonth = commissions
            .GroupBy(c => PlatformClock.MonthOf(c.CreatedAtUtc))
            .ToDictionary(g => g.Key, g => g.Sum(x => x.Amount));

        var rowsByMonth = rows
            .GroupBy(p => PlatformClock.MonthOf(p.ReviewedAtUtc))
            .ToDictionary(g => g.Key, g => g.ToList());

        var monthly = new List<IncomeMonthDto>(months);
        // Every month in the window is emitted, so a month with no payments gets an empty list and
        // zero commission rather than being skipped.
        for (var i = 0; i < months; i++)
        {
            var m = first.AddMonths(i);
            var key = (m.Year, m.Month);
            var ids = rowsByMonth.GetValueOrDefault(key) ?? [];
            var comm = commissionByMonth.GetValueOrDefault(key);
            var t = Totals(ids, comm);
            monthly.Add(new IncomeMonthDto(m.Year, m.Month, t.Gross, t.Discount, t.Credit,
                t.Wallet, t.Collected, t.Commission, t.Net, t.Payments));
        }

        var total = Totals(rows, commissions.Sum(c => c.Amount));
        var subCollected = totalsByMonth?.Collected ?? 0m;
        var licCollected = licenceTotals?.Collected ?? 0m;
        var collectedAll = subCollected + licCollected;
        var discountAll = (totalsByMonth?.Discount ?? 0m) + (licenceTotals?.Discount ?? 0m);
        // Credit and wallet amounts come only from subscriptions, since the licence totals carry
        // neither.
        var recordedAll = PlatformInsightsService.Build(collectedAll,
            discountAll, totalsByMonth?.Credit ?? 0m, totalsByMonth?.Wallet ?? 0m, commissionAll,
            (totalsByMonth?.Count ?? 0) + (licenceTotals?.Count ?? 0));
        var currency = await CurrencyAsync(ct);

        // Outstanding commission is clamped at zero, so 500 accrued against 600 committed reports
        // 0. The provider breakdown is keyed by the enum's numeric value.
        return new PlatformIncomeReportDto(currency, months, now, total, recordedAll,
            Round(payoutTotals?.Settled ?? 0m),
            Round(Math.Max(0m, commissionAll - (payoutTotals?.Committed ?? 0m))), monthly,
            Breakdown(rows, p => p.PlanId.ToString(), p => p.PlanName),
            Breakdown(rows, p => ((int)p.Provider).ToString(), p => p.Provider.ToString()));
    }
}
