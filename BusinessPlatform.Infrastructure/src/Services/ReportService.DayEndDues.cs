using BusinessPlatform.Domain.Enums;
using System.Linq.Expressions;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

// Read-only aggregates over the same transaction actuals as the executive
// dashboard (TotalSales / PaymentsIn / PaymentsOut / PurchasesTotal). Every
// method takes the caller's Seller axis so the warehouse pages can reconcile
// with what a salesman's own app shows; Any is the unsliced view.
public sealed partial class ReportService : IReportService
{
    private async Task<DayEndDues> DayEndDuesAsync(DateOnly from, DateOnly to, Seller s, CancellationToken ct)
    {
        // Formerly repaid before today. An invoice only appears in the result
        // when something it owed was actually paid inside the window, so the
        // cost is bounded by recent receipts, not by the size of the book.
        var anyone = s.Any;
        // Only compared when the view is sliced. A sliced Seller with no User then matches only
        // rows whose By is Guid.Empty.
        var u = s.User ?? Guid.Empty;
        // Older means earned on any date up to the day before the window opens. Receipts on
        // invoices neither older nor inside the window fall into the non-old group.
        var before = Invoices().Where(SalesEarned.Between(DateOnly.MinValue, from.AddDays(-1))).Select(i => i.Id);
        var during = Invoices().Where(SalesEarned.Between(from, to)).Select(i => i.Id);
        // The receipts that matter are those posted inside the window that
        // settle an invoice falling outside it.
        var recovered = await ReceiptsOnBills(from, to)
            .Where(x => (anyone || x.By == u) && !during.Contains(x.TargetId))
            .GroupBy(x => before.Contains(x.TargetId))
            .Select(g => new { Old = g.Key, Count = g.Select(x => x.PaymentId).Distinct().Count(), Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        // Grouping on a bool yields at most two rows, and either can be absent when nothing
        // matched, hence the null handling below.
        var o = recovered.FirstOrDefault(x => x.Old);
        var y = recovered.FirstOrDefault(x => !x.Old);
        // Payments to a party that still hold an unallocated remainder count
        // with the recent ones.
        var cash = await LivePayments(from, to).Where(EnteredBy<Payment>(s))
            .Where(p => p.Direction == PaymentDirection.Out && p.PartyId != null && p.Amount - p.AllocatedAmount > 0.005m)
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Amount = g.Sum(p => p.Amount - p.AllocatedAmount) })
            .SingleOrDefaultAsync(ct);
        // Receipts from a party that came from no document are counted at
        // their full amount.
        var unsettled = await LivePayments(from, to).Where(EnteredBy<Payment>(s))
            .Where(p => p.Direction == PaymentDirection.In && p.PartyId != null && p.OriginDocumentId == null)
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Amount = g.Sum(p => p.Amount) })
            .SingleOrDefaultAsync(ct);
        // Recent counts add distinct receipt ids to party payments with a remainder. For example,
        // 3 receipts for 500 plus 2 payments holding 120 gives 5 and 620. Each missing group or
        // aggregate contributes zero.
        return new(o?.Count ?? 0, o?.Amount ?? 0, (y?.Count ?? 0) + (cash?.Count ?? 0), (y?.Amount ?? 0) + (cash?.Amount ?? 0), unsettled?.Count ?? 0, unsettled?.Amount ?? 0);
    }

}
