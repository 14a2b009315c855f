/*
 * Builds per-business reminder notices for overdue sales invoices and for due recurring billing
 * plans, appending them to a list the caller supplies. Each method reads every business's rows by
 * bypassing global query filters, groups them by business in the database, and turns each group
 * into one notice. They share only the caller's list and date.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Common;

public sealed partial class ReminderSchedulerHostedService : BackgroundService
{
    // ── Overdue receivables, grouped per business ───────────────────
    private static async Task AddOverdueNoticesAsync(
        AppDbContext db,
        DateOnly today,
        List<BusinessNotice> notices,
        CancellationToken ct)
    {
        // An invoice's outstanding balance is its total minus the paid, reward-redeemed and
        // return-settled amounts. The 0.005 threshold ignores rounding leftovers, so a 100.00
        // invoice with 99.999 paid is not counted. The due date must be strictly before today.
        var overdue = await db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(i => i.DueDate != null && i.DueDate < today &&
                        (i.Status == DocumentStatus.Confirmed ||
                         i.Status == DocumentStatus.PartiallyPaid ||
                         i.Status == DocumentStatus.PartiallyReturned) &&
                        i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled > 0.005m)
            .GroupBy(i => i.BusinessId)
            .Select(g => new
            {
                BusinessId = g.Key,
                Count = g.Count(),
                Due = g.Sum(i => i.GrandTotal - i.PaidAmount - i.RewardRedeemed - i.ReturnSettled),
            })
            .ToListAsync(ct);

        // Due is formatted without decimals, so 1234.56 shows as 1,235. A business with no
        // qualifying invoices gets no notice.
        notices.AddRange(overdue
            .Select(r => new BusinessNotice(
                r.BusinessId,
                UserNoticeType.InvoiceOverdue,
                $"{r.Count} overdue invoice{Plural(r.Count)}",
                $"Customers owe ৳{r.Due:N0} on {r.Count} invoice{Plural(r.Count)} past the due date.",
                "/sales?filter=overdue",
                null)));
    }

    // ── Recurring invoice plans due to generate ──────────────────────
    private static async Task AddRecurringNoticesAsync(
        AppDbContext db,
        DateOnly today,
        List<BusinessNotice> notices,
        CancellationToken ct)
    {
        // Plans whose next run date is today or earlier are counted, so a run missed on earlier
        // days still shows.
        var recurringDue = await db.RecurringInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(r => r.Status == RecurringStatus.Active &&
                        r.NextRunDate <= today)
            .GroupBy(r => r.BusinessId)
            .Select(g => new { BusinessId = g.Key, Count = g.Count() })
            .ToListAsync(ct);

        // The count drives both the plural suffix and the is/are agreement.
        notices.AddRange(recurringDue.Select(r => new BusinessNotice(
            r.BusinessId,
            UserNoticeType.RecurringDue,
            $"{r.Count} recurring bill{Plural(r.Count)} due",
            $"{r.Count} recurring billing plan{Plural(r.Count)} {(r.Count == 1 ? "is" : "are")} due to raise an invoice.",
            "/recurring",
            null)));
    }
}
