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
public sealed partial class ReportService(AppDb db) : IReportService
{
    public async Task<DayEndDues> DayEndAsync(DateOnly from, DateOnly to, Seller s, CancellationToken ct)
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

    public async Task<DayEndPurchases> DayEndPurchasesAsync(DateOnly from, DateOnly to, Seller s, CancellationToken ct)
    {
        // Formerly paid before today. Mirrors DayEndAsync's reason for
        // existing: a bill never reaches these totals directly, only what
        // today's payments allocated to it, so a bill that was posted
        // yesterday and only got paid today would otherwise land in neither
        // bucket. Walked over purchase_allocations the same way DayEndAsync
        // walks receipt_allocations. Also trimmed by the purchaser.
        var anyone = s.Any;
        // As in DayEndAsync, Guid.Empty stands in for a missing user, and it is only compared when
        // the view is sliced.
        var u = s.User ?? Guid.Empty;
        // Held back whole bill by bill, same pattern as Receivables and Payables
        // (see LedgerAbstract.cs): only a bill with nothing allocated to it yet is
        // the seller's own to build. MarkedReturnAndProblem is the one approval
        // test that decides it, so this list and the bill screens cannot disagree.
        var allocated = db.AppliedInBills().Select(x => x.TargetId);
        // Only bills that are marked or already carry an allocation count as older or in-window.
        // An unmarked, unallocated bill's payments therefore land in the non-old group.
        var before = db.Purchases().Where(PurchasesMade.Between(DateOnly.MinValue, from.AddDays(-1))).Where(p => p.MarkedReturnAndProblem || allocated.Contains(p.Id)).Select(p => p.Id);
        var during = db.Purchases().Where(PurchasesMade.Between(from, to)).Where(p => p.MarkedReturnAndProblem || allocated.Contains(p.Id)).Select(p => p.Id);
        // Allocations with no recorded author are kept even when the view is sliced to one user.
        var payments = await db.PaymentAllocations(from, to)
            .Where(x => x.By == u || x.By == null || anyone)
            .GroupBy(x => before.Contains(x.TargetId))
            .Select(g => new { Old = g.Key, Count = g.Select(x => x.PaymentId).Distinct().Count(), Amount = g.Sum(x => x.Amount) })
            .ToListAsync(ct);
        var o = payments.FirstOrDefault(x => x.Old);
        var y = payments.FirstOrDefault(x => !x.Old);
        // The bill side of the same lack the supplier side has: a debit taken
        // against a bill allocates nothing (CreateBillReturn leaves a negative
        // payment unallocated), so allocations alone lose it, and a supplier
        // we were advance-paid for never puts a bill on the books at all. For
        // a supplier we actually bought this window from, though, the bills
        // already carry every return we made: their Total is net, so
        // subtracting money credited back on top would count that return twice
        // and put the two halves of the screen out of balance. Buying and
        // repaying is what leaves that advance holding unallocated cash.
        var bought = during.Where(id => !allocated.Contains(id));
        // The supplier list is not limited by date, so any supplier ever billed by this user
        // qualifies.
        var suppliers = db.Purchases().Where(p => p.PartyKind == "supplier" && p.PartyId != null && (anyone || p.EnteredBy == u)).Select(p => p.PartyId!);
        // Only the unallocated remainder above a tenth of a cent counts. The origin test keeps
        // payments whose origin is an older bill or an in-window bill that already carries an
        // allocation.
        var cash = await db.LivePayments(from, to).Where(EnteredBy<Payment>(s))
            .Where(p => p.Direction == PaymentDirection.Out && p.PartyId != null && suppliers.Contains(p.PartyId.Value) && p.Amount - p.AllocatedAmount > 0.001m
                && !((!before.Contains(p.OriginDocumentId!.Value) && !during.Contains(p.OriginDocumentId!.Value)) || bought.Contains(p.OriginDocumentId!.Value)))
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Amount = g.Sum(p => p.Amount - p.AllocatedAmount) })
            .SingleOrDefaultAsync(ct);
        // Actual net purchasing for the window: gross bills less every debit,
        // positive or negative, made against one of those bills. totalPurchases
        // is not this on a window it has been edited on, since it reports
        // whole modules at a time (PurchasesTotal/DebitTotals sum their own
        // range and a date-sliced staff's totals), so a mid-period edit the
        // user didn't intend shows up as exactly the difference between the
        // two. Computed here the same way the dashboard computes
        // outstandings, to drive the screen's reconciliation check against
        // totalPurchases itself rather than being surfaced on its own.
        var bills = db.Purchases().Where(PurchasesMade.Between(from, to)).Where(InvoicesOf<Purchase>(s));
        var gross = await bills.SumAsync(p => p.Total, ct);
        // The nullable cast lets an empty set of returns come back as null, which becomes zero.
        // Only returns whose origin is one of this window's bills are subtracted.
        var credits = await db.Purchases().Where(PurchaseReturns.Between(from, to)).Where(InvoicesOf<Purchase>(s))
            .Where(p => bills.Any(b => b.Id == p.OriginInvoiceId))
            .SumAsync(p => (decimal?)p.Total, ct) ?? 0;
        // Summed as the remainder, so the allocated part of a refund never reduces net purchasing.
        var refunds = await db.LivePayments(from, to).Where(EnteredBy<Payment>(s))
            .Where(p => p.Direction == PaymentDirection.Out && p.OriginDocumentId != null
                && bills.Any(b => b.Id == p.OriginDocumentId))
            .GroupBy(_ => 1)
            .Select(g => new { Count = g.Count(), Amount = g.Sum(p => p.Amount - p.AllocatedAmount) })
            .SingleOrDefaultAsync(ct);
        // Net purchasing is gross less return credits less the unallocated remainder of refunds
        // tied to this window's bills. For example, gross 1000, credits 150 and refunds 50 give
        // 800. The cash advances are added to the refund bucket as well as the recent one.
        return new(o?.Count ?? 0, o?.Amount ?? 0, (y?.Count ?? 0) + (cash?.Count ?? 0), (y?.Amount ?? 0) + (cash?.Amount ?? 0), (refunds?.Count ?? 0) + (cash?.Count ?? 0), (refunds?.Amount ?? 0) + (cash?.Amount ?? 0), gross - credits - (refunds?.Amount ?? 0));
    }
}
