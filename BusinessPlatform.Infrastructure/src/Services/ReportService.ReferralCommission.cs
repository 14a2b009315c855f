/*
 * Builds a paged referral commission report for a date range, optionally limited to one referrer.
 * Commission earned on lines of non-cancelled invoices, and referral commission reversals on sales
 * returns, are each summed in the database per referrer and calendar month. The two result sets
 * are merged in memory on (referrer, year, month), so a month with only reversals still gets a
 * row. Referrer names are looked up within the current business, and the rows are sorted before
 * one page is returned with totals over every row.
 */
using BusinessPlatform.Domain.Enums;
using System.Linq.Expressions;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Services;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<ReferralCommissionReport> ReferralCommissionAsync(DateOnly from, DateOnly to,
        Guid? referrerId, int page, int pageSize, CancellationToken ct)
    {
        // Out-of-range paging is coerced, not rejected: page 0 becomes 1, pageSize 500 becomes 100
        // and pageSize 0 becomes 1.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);

        // earned commission grouped by referrer + month
        var earned = await _db.SalesInvoiceLines.AsNoTracking()
            .Join(_db.SalesInvoices.AsNoTracking(), l => l.SalesInvoiceId, i => i.Id, (l, i) => new { l, i })
            .Where(x => x.l.ReferrerId != null
                     && (referrerId == null || x.l.ReferrerId == referrerId)
                     && x.i.Date >= from && x.i.Date <= to
                     && x.i.Status != DocumentStatus.Cancelled)
            .GroupBy(x => new { x.l.ReferrerId, x.i.Date.Year, x.i.Date.Month },
                     x => new { x.l.SalesInvoiceId, x.l.LineSubTotal, x.l.ReferrerCommission })
            .Select(g => new
            {
                ReferrerId = g.Key.ReferrerId!.Value, g.Key.Year, g.Key.Month,
                Bills = g.Select(x => x.SalesInvoiceId).Distinct().Count(),
                Tests = g.Sum(x => x.LineSubTotal),
                Commission = g.Sum(x => x.ReferrerCommission)
            })
            .ToListAsync(ct);

        // reversals (refunds) on that earned commission
        var returned = await _db.CommissionReversals.AsNoTracking()
            .Where(r => r.IsReferral
                     && (referrerId == null || r.ProviderId == referrerId)
                     && r.SalesReturn.Date >= from && r.SalesReturn.Date <= to)
            .GroupBy(r => new { r.ProviderId, r.SalesReturn.Date.Year, r.SalesReturn.Date.Month })
            .Select(g => new { ReferrerId = g.Key.ProviderId, g.Key.Year, g.Key.Month, Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct);

        // Keys are taken from both sides, so a referrer with a reversal but no earnings in a month
        // still appears, with zero bills and commission.
        var keys = earned.Select(e => (e.ReferrerId, e.Year, e.Month))
            .Union(returned.Select(r => (r.ReferrerId, r.Year, r.Month)))
            .Distinct().ToList();
        var ids = keys.Select(k => k.ReferrerId).Distinct().ToList();
        // With no keys the name query is skipped. Query filters are ignored, but results are
        // restricted to the current business by hand.
        var names = ids.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.ServiceProviders.AsNoTracking().IgnoreQueryFilters()
                .Where(z => z.BusinessId == _db.CurrentBusinessId)
                .Where(p => ids.Contains(p.Id))
                .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // Month is formatted as zero-padded "YYYY-MM", so descending string order puts the newest
        // month first ("2024-10" before "2024-09"), with ties ordered by referrer name.
        var rows = keys.Select(k =>
            {
                var e = earned.FirstOrDefault(x => x.ReferrerId == k.ReferrerId && x.Year == k.Year && x.Month == k.Month);
                // A missing side counts as zero, so Net is 120 − 30 = 90 for 120 earned and 30
                // reversed, or −30 when only a reversal exists.
                var reversed = returned.FirstOrDefault(r => r.ReferrerId == k.ReferrerId && r.Year == k.Year && r.Month == k.Month)?.Amount ?? 0m;
                return new ReferralRow(
                    k.ReferrerId, names.GetValueOrDefault(k.ReferrerId, ""), $"{k.Year:D4}-{k.Month:D2}", e?.Bills ?? 0,
                    e?.Tests ?? 0m, e?.Commission ?? 0m, reversed, (e?.Commission ?? 0m) - reversed);
            })
            .OrderByDescending(r => r.Month).ThenBy(r => r.ReferrerName)
            .ToList();

        var pageRows = rows.Skip((page - 1) * pageSize).Take(pageSize).ToList();
        // Totals are summed over all rows, not only the current page, and the full row count is
        // passed with the page.
        return new ReferralCommissionReport(from, to, pageRows, rows.Count, page, pageSize,
            rows.Sum(r => r.Bills), rows.Sum(r => r.TestTotal), rows.Sum(r => r.Commission), rows.Sum(r => r.Returned),
            rows.Sum(r => r.Net));
    }
}
