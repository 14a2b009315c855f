/*
 * Builds a commission report for a date range. It groups invoice lines that have a provider and a
 * positive commission, then adds provider names and payout sums. Per-provider sales and in-range
 * payouts come from the range. The outstanding balance uses all-time earned minus all-time paid.
 */
using System.Linq.Expressions;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Services;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// العمولة تُجمَّع من أعمدة السطر CommissionAmount/ServiceProviderId مباشرةً، والفاتورة تُقرأ
    /// للتاريخ والحالة فقط. المصادر: SalesInvoices، ServiceProviders الاسم، CommissionPayouts المدفوع/الرصيد.
    /// </summary>
    public async Task<CommissionReport> CommissionReportAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Lines count only if their invoice is dated from..to inclusive and its status is not 9.
        // Each group yields the line count, subtotal sum and commission sum for one provider.
        var rows =
            await _db.SalesInvoiceLines.AsNoTracking()
                .Where(l => l.ServiceProviderId != null && l.CommissionAmount > 0
                    && _db.SalesInvoices.Any(i => i.Id == l.SalesInvoiceId && i.Date >= from
                        && i.Date <= to && (int)i.Status != 9))
                .GroupBy(l => l.ServiceProviderId)
                .Select(g => new
                {
                    ProviderId = g.Key, Services = g.Count(),
                    Revenue = g.Sum(x => x.LineSubTotal), Commission = g.Sum(x => x.CommissionAmount)
                })
                .ToListAsync(ct);
        if (rows.Count == 0) // لا عمولات → لا حاجة لقراءة مزوّدي الخدمة ولا الدفعات
            return new CommissionReport(from, to, [], 0, 0, 0, 0);
        // ProviderId is non-null here because the query above excluded null ids.
        var ids = rows.Select(x => x.ProviderId!.Value).ToList();
        var names = await _db.ServiceProviders.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // Payouts dated within the range are summed per provider; a provider with none reads as 0
        // through GetValueOrDefault below.
        var paidInRange = (await _db.CommissionPayouts.AsNoTracking()
            .Where(p => ids.Contains(p.ProviderId) && p.Date >= from && p.Date <= to)
            .GroupBy(p => p.ProviderId).Select(g => new { g.Key, Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct)).ToDictionary(x => x.Key, x => x.Amount);
        var allEarned = await ReferralCommission.EarnedAsync(_db, null, ct);
        var allPaid = (await _db.CommissionPayouts.AsNoTracking().Where(p => ids.Contains(p.ProviderId))
            .GroupBy(p => p.ProviderId).Select(g => new { g.Key, Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct)).ToDictionary(x => x.Key, x => x.Amount);

        var list = rows.Select(r =>
        {
            // Outstanding ignores the range: for example, earned 500 and paid 300 overall gives
            // 200. A provider missing from either dictionary contributes 0.
            var earned = allEarned.GetValueOrDefault(r.ProviderId!.Value);
            var paid = allPaid.GetValueOrDefault(r.ProviderId.Value);
            // A provider id with no name in the lookup is shown as "—".
            return new CommissionRow(r.ProviderId.Value, names.GetValueOrDefault(r.ProviderId.Value, "—"),
                r.Services, r.Revenue, r.Commission,
                paidInRange.GetValueOrDefault(r.ProviderId.Value),
                earned - paid);
        }).OrderByDescending(r => r.Commission).ToList();

        // Totals are summed over the rows, which are ordered by commission, highest first.
        return new CommissionReport(from, to, list, list.Sum(r => r.Revenue), list.Sum(r => r.Commission),
            list.Sum(r => r.Paid), list.Sum(r => r.Outstanding));
    }
}
