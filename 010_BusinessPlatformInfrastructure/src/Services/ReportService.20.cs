using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Sms;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    private async Task<DayEndCashbook> GetDayEndCashbookAsync(DateOnly from, DateOnly to, Seller? s, CancellationToken ct)
    {
        var rows = await _db.CashbookEntries.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch || _homeNull && x.BranchId == null)
            .Where(e => e.Status != TransactionStatus.Cancelled && e.Date >= from && e.Date <= to)
            .Where(EnteredBy<CashbookEntry>(s))
            .GroupBy(e => new { e.Kind, e.CategoryId })
            .Select(g => new { g.Key.Kind, g.Key.CategoryId, Count = g.Count(), Amount = g.Sum(e => e.Amount + e.TaxAmount) })
            .ToListAsync(ct);

        var ids = rows.Select(r => r.CategoryId).Distinct().ToList();
        // Skip the lookup when nothing was grouped. Soft-deleted categories are still named so
        // past entries keep their labels.
        var names = ids.Count == 0 ? new Dictionary<Guid, string>()
            : await _db.CashbookCategories.IgnoreQueryFilters(["SoftDelete"])
                .AsNoTracking().Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, c => c.Name, ct);
        // Largest amount first, with CategoryId breaking ties so the order is stable. Categories
        // without a found name get an empty string.
        List<DayEndCategoryAmount> Of(CashbookKind k) => rows.Where(r => r.Kind == k)
            .OrderByDescending(r => r.Amount).ThenBy(r => r.CategoryId)
            .Select(r => new DayEndCategoryAmount(r.CategoryId, names.GetValueOrDefault(r.CategoryId, ""), r.Count, r.Amount)).ToList();

        var income = Of(CashbookKind.Income);
        var expense = Of(CashbookKind.Expense);
        return new DayEndCashbook(income.Sum(x => x.Amount), expense.Sum(x => x.Amount), income, expense);
    }

    private async Task<DayEndCashMatch> GetDayEndCashMatchAsync(DateOnly from, DateOnly to, Seller? s, CancellationToken ct)
    {
        var branches = await _db.Branches.AsNoTracking()
            .Select(b => new DayEndCashMatchBranch(b.Id, b.NameAr, b.NameEn, b.IsHeadquarter)).ToListAsync(ct);
        // Branch is null for a missing or empty scope or when _homeNull is set; then the
        // headquarter is used. First throws if the chosen id is absent or no headquarter exists.
        var branch = (_branch == Guid.Empty || _homeNull ? null : (Guid?)_branch) is { } b1
            ? branches.First(x => x.Id == b1) : branches.First(x => x.IsHeadquarter);

        var pays = await _db.InvoicePayments.AsNoTracking()
            .Where(p => p.BranchId == branch.Id && p.Date >= from && p.Date <= to)
            .Where(EnteredBy<InvoicePayment>(s))
            .GroupBy(p => new { p.Invoice.Kind, p.Method })
            .Select(g => new { g.Key.Kind, g.Key.Method, C = g.Count(), A = g.Sum(p => p.Amount) }).ToListAsync(ct);
        var cb = await _db.CashbookEntries.AsNoTracking()
            .Where(e => e.BranchId == branch.Id && e.Status != TransactionStatus.Cancelled && e.Date >= from && e.Date <= to)
            .Where(EnteredBy<CashbookEntry>(s))   // matches GetDayEndCashbookAsync: the cashier's own figures, never cancelled
            .GroupBy(e => new { e.Kind, e.Method })
            .Select(g => new { g.Key.Kind, g.Key.Method, C = g.Count(), A = g.Sum(e => e.Amount + e.TaxAmount) }).ToListAsync(ct);

        // One row per PaymentMethod, merging invoice payments of the matching invoice kind with
        // cashbook entries of the matching cashbook kind. Methods with no activity are dropped, so
        // an empty day gives empty lists.
        IReadOnlyList<DayEndCashMatchMethod> Of(InvoiceKind? ik, CashbookKind? ck) => Enum.GetValues<PaymentMethod>()
            .Select(m =>
            {
                var pc = pays.Where(p => p.Kind == ik && p.Method == m).Sum(p => p.C); var pa = pays.Where(p => p.Kind == ik && p.Method == m).Sum(p => p.A);
                var cc = cb.Where(e => e.Kind == ck && e.Method == m).Sum(e => e.C); var ca = cb.Where(e => e.Kind == ck && e.Method == m).Sum(e => e.A);
                return new DayEndCashMatchMethod(m, pc + cc, pa + ca);
            }).Where(m => m.Count > 0).ToList();

        return new DayEndCashMatch(branch, branches, Of(InvoiceKind.Sale, CashbookKind.Income), Of(InvoiceKind.Purchase, CashbookKind.Expense));
    }

    private async Task<DayEndDues> GetDayEndDuesAsync(DateOnly from, DateOnly to, Seller? s, CancellationToken ct)
    {
        // Drafts never count. An OffTheBooks seller sees only sale invoices.
        var rows = await _db.Invoices.AsNoTracking().Where(i => !i.IsDraft
                && (s == null || i.CreatedByRole == SellerRole && i.CreatedBy == s!.UserId)
                && (i.Kind == InvoiceKind.Sale || !(s != null && s.Type == SellerType.OffTheBooks)))
            .Where(i => i.Date >= from && i.Date <= to && i.TotalAmount > i.PaidAmount)
            .Select(i => new { Overdue = i.DueDate != null && i.DueDate < to, Remaining = i.TotalAmount - i.PaidAmount }).ToListAsync(ct);
        var ap = new DayEndDuesTile(rows.Count(r => r.Overdue), rows.Where(r => r.Overdue).Sum(r => r.Remaining));
        var ar = new DayEndDuesTile(rows.Count(r => !r.Overdue), rows.Where(r => !r.Overdue).Sum(r => r.Remaining));
        // Widened to whole days: 00:00 on the first day through the last tick of the last day.
        var msgs = await _db.SmsMessages.AsNoTracking().Where(m => m.CreatedAt >= from.ToDateTime(TimeOnly.MinValue) && m.CreatedAt <= to.ToDateTime(TimeOnly.MaxValue)
            && (s == null || m.SentByRole == SellerRole && m.SentBy == s!.UserId))
            .GroupBy(m => m.Status).Select(g => new { g.Key, C = g.Count() }).ToListAsync(ct);
        // A status with no messages counts as 0.
        int M(SmsDispatchStatus x) => msgs.FirstOrDefault(m => m.Key == x)?.C ?? 0;
        return new DayEndDues(ap, ar, new DayEndSmsTile(M(SmsDispatchStatus.Sent), M(SmsDispatchStatus.Failed)));
    }
}
