/*
 * Builds one summary notice per business for overdue supplier bills and for due loan installments,
 * and appends them to the caller's list. Each method runs a single grouped query that ignores
 * global query filters and tracks no entities.
 */
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Api.Common;

public sealed partial class ReminderSchedulerHostedService : BackgroundService
{
    /// <summary>Supplier bills past their due date with an unsettled balance, one summary notice per business.</summary>
    private static async Task AddOverdueSupplierBillNoticesAsync(AppDbContext db, DateOnly today, CancellationToken ct, List<BusinessNotice> notices)
    {
        // Only bills due strictly before today count, and only with a balance (GrandTotal minus
        // PaidAmount minus ReturnSettled) above 0.005. For example, 100.00 − 99.996 − 0 = 0.004 is
        // not counted.
        var overdueBills = await db.Purchases.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.DueDate != null && p.DueDate < today && (p.Status == DocumentStatus.PartiallyPaid || p.Status == DocumentStatus.Confirmed || p.Status == DocumentStatus.PartiallyReturned) && p.GrandTotal - p.PaidAmount - p.ReturnSettled > 0.005m)
            .GroupBy(p => p.BusinessId)
            .Select(g => new { BusinessId = g.Key, Count = g.Count(), Due = g.Sum(p => p.GrandTotal - p.PaidAmount - p.ReturnSettled) })
            .ToListAsync(ct);
        // N0 rounds the total to whole units with group separators, so 1234.6 shows as 1,235.
        notices.AddRange(overdueBills.Select(r => new BusinessNotice(r.BusinessId, UserNoticeType.BillOverdue, $"{r.Count} supplier bill{Plural(r.Count)} overdue", $"You owe ৳{r.Due:N0} on {r.Count} purchase bill{Plural(r.Count)} past the due date.", "/purchases?filter=overdue", null)));
    }

    /// <summary>Loan installments due/overdue, one summary notice per business.</summary>
    private static async Task AddLoanInstallmentNoticesAsync(AppDbContext db, DateOnly today, CancellationToken ct, List<BusinessNotice> notices)
    {
        // Unlike bills, installments due today are included (<=), and only Pending ones count. The
        // amount owed is principal plus interest.
        var dueInstallments = await db.LoanInstallments.IgnoreQueryFilters().AsNoTracking()
            .Where(i => i.Status == LoanInstallmentStatus.Pending && i.DueDate <= today)
            .GroupBy(i => i.BusinessId)
            .Select(g => new { BusinessId = g.Key, Count = g.Count(), Due = g.Sum(i => i.PrincipalDue + i.InterestDue) })
            .ToListAsync(ct);
        // The verb follows the count: one installment "is" due, three "are" due.
        notices.AddRange(dueInstallments.Select(r => new BusinessNotice(r.BusinessId, UserNoticeType.LoanDue, $"{r.Count} loan installment{Plural(r.Count)} due", $"৳{r.Due:N0} in loan installment{Plural(r.Count)} {(r.Count == 1 ? "is" : "are")} due or overdue.", "/capital-assets", null)));
    }
}
