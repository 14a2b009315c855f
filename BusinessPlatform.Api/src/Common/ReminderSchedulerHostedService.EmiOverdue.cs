using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Background scan of instalment invoices across all businesses. It writes a summary
/// <see cref="BusinessNotice"/> for each affected business.
/// </summary>
public sealed partial class ReminderSchedulerHostedService : BackgroundService
{
    /// <summary>
    /// Adds at most one overdue notice per business to the caller's list and saves nothing itself.
    /// Candidates are filtered in SQL, but instalments are computed in memory after loading, so
    /// every open instalment invoice across all tenants is held at once. An open balance of 0.005
    /// or less counts as settled, so rounding leftovers raise no notice.
    /// </summary>
    private static async Task AddEmiOverdueNoticesAsync(DateOnly today, AppDbContext db, List<BusinessNotice> notices, CancellationToken ct)
    {
        // Invoices relevant to reminders: any with an instalment schedule that is not
        // fully paid & settled. Tenant filter is bypassed — this is a cross-tenant scan.
        var candidates = await db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(i => i.EmiMonths != null &&
                        i.EmiFirstDueDate < today &&   // there is at least one past instalment
                        i.Status != DocumentStatus.Voided &&
                        (i.GrandTotal - i.PaidAmount - i.RewardRedeemed + i.ReturnSettled) > 0.005m)
            .Select(i => new
            {
                i.BusinessId, Months = i.EmiMonths!.Value, First = i.EmiFirstDueDate!.Value,
                i.EmiMarkupPercent, i.EmiMarkup, i.EmiDownPayment,
                i.GrandTotal,
                Open = i.GrandTotal - i.PaidAmount - i.RewardRedeemed + i.ReturnSettled,
            })
            .ToListAsync(ct);

        // Overdue callouts: per business, the number of instalment invoices with an
        // overdue instalment and their combined overdue amount.
        var overdueNotices = candidates
                .Select(x => (
                    x.BusinessId,
                    Emi: EmiSchedule.Build(x.Months, x.EmiMarkupPercent, x.EmiMarkup,
                        x.EmiDownPayment, x.GrandTotal, x.Open, x.First, today)))
                .Where(x => x.Emi.OverdueCount > 0)
                .GroupBy(x => x.BusinessId)
                .Select(g => new
                {
                    BusinessId = g.Key,
                    Count = g.Count(),
                    Due = g.Sum(x => x.Emi.OverdueAmount),
                })
            ;
        // The grouping is lazy and runs only here. Businesses with no overdue invoice get no
        // notice. The count is of invoices, not instalments, and N0 rounds the amount to whole
        // units, so 1234.6 shows as 1,235.
        notices.AddRange(overdueNotices.Select(r => new BusinessNotice(
                r.BusinessId, UserNoticeType.EmiDue,
                $"{r.Count} EMI customer{Plural(r.Count)} overdue",
                $"৳{r.Due:N0} in EMI instalments is overdue. Call them and collect.",
                Link: "/sales/emi?filter=overdue")));
    }
}
