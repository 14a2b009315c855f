/*
 * Builds the purchases section of a day-end report for a date range. Non-draft, non-cancelled
 * purchases are counted and totalled, then outgoing payment allocations against those same
 * purchases are summed. Purchase returns are totalled separately. Both document queries use the
 * same branch filter and the EnteredBy scope filter.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    /// Sum grid — currently-owed obligations for the from/to day range,
    /// limited to the branch and to the entries selected by the scope.
    private async Task<DayEndPurchases> DayEndPurchasesAsync(DateOnly from, DateOnly to, Seller s, CancellationToken ct)
    {
        // Status ≠Draft, ≠Cancelled. Credit column = CreditApplied + ReturnSettled.
        var purchases = _db.Purchases.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || (_homeNull && x.BranchId == null))
            .Where(b => b.Status != DocumentStatus.Cancelled && b.Status != DocumentStatus.Draft
                && b.Date >= from && b.Date <= to)
            .Where(EnteredBy<Purchase>(s));
        // Grouping on a constant gives one group, so the count and both sums come back in one
        // query; with no rows there is no group and the result is null.
        var row = await purchases
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Total = g.Sum(b => b.GrandTotal),
                Settled = g.Sum(b => b.CreditApplied + b.ReturnSettled) })
            .SingleOrDefaultAsync(ct);
        // This stays an unexecuted query, so the Contains below is translated into a subquery.
        var ids = purchases.Select(b => b.Id);
        // The nullable cast makes an empty sum give null instead of throwing.
        var alloc = await _db.PaymentAllocations.AsNoTracking()
            .Where(a => a.TargetType == AllocationTargetType.Purchase && ids.Contains(a.TargetDocumentId))
            .Join(LivePayments(null, to)
                    .Where(p => p.Direction == PaymentDirection.Out),
                a => a.PaymentId, p => p.Id, (a, p) => a.AllocatedAmount)
            .SumAsync(x => (decimal?)x, ct);
        // Unlike purchases, only Cancelled returns are excluded here.
        var ret = await _db.PurchaseReturns.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || (_homeNull && x.BranchId == null))
            .Where(r => r.Status != DocumentStatus.Cancelled
                && r.Date >= from && r.Date <= to)
            .Where(EnteredBy<PurchaseReturn>(s))
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Amount = g.Sum(r => r.GrandTotal) })
            .SingleOrDefaultAsync(ct);
        var settled = alloc.GetValueOrDefault();
        // Outstanding is clamped at zero. For example, a total of 1000 with 600 paid and 500
        // credited gives -100, which becomes 0.
        return new DayEndPurchases(row?.Count ?? 0, row?.Total ?? 0m, settled,
            Math.Max(0m, (row?.Total ?? 0m) - settled - (row?.Settled ?? 0m)),
            ret?.Count ?? 0, ret?.Amount ?? 0m);
    }
}
