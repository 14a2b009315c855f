using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Hosted service that sweeps every business for the things that need a human's
/// attention and collects them as <see cref="BusinessNotice"/>s.
/// </summary>
public sealed partial class ReminderSchedulerHostedService : BackgroundService
{
    // ---- upcoming recurring expenses ------------------------------------------
    // Active templates whose next charge is overdue, due today or due within the
    // next few days. Grouped per business; one notice per business, summarising
    // what's coming. The wording depends on whether any of them has to be
    // recorded by hand.
    private static async Task CollectUpcomingExpensesAsync(DateOnly today, AppDbContext db, CancellationToken ct, List<BusinessNotice> notices)
    {
        // Inclusive cutoff: with today on the 10th, anything due on or before the 13th is picked
        // up, and overdue rows are never filtered out since there is no lower bound.
        var horizon = today.AddDays(3);
        // Query filters are bypassed, so deletion and activity are checked by hand; rows come back
        // oldest-due first, which decides which names are listed.
        var upcomingExpenses = await db.RecurringExpenses
            .IgnoreQueryFilters().AsNoTracking()
            .Where(e => e.IsActive && !e.IsDeleted && e.NextDueDate <= horizon)
            .OrderBy(e => e.NextDueDate)
            .Select(e => new { e.BusinessId, e.Name, e.Amount, e.NextDueDate, e.AutoPost, e.EndMonth })
            .ToListAsync(ct);

        // Skip templates whose end month has already passed.
        var liveExpenses = upcomingExpenses
            .Where(e => e.EndMonth == null || new DateOnly(e.NextDueDate.Year, e.NextDueDate.Month, 1) <= e.EndMonth.Value)
            .ToList();

        // Grouping keeps the due-date order inside each business, so the three names shown are the
        // most overdue ones.
        foreach (var grp in liveExpenses.GroupBy(e => e.BusinessId))
        {
            var list = grp.ToList();
            var total = list.Sum(e => e.Amount);
            var names = string.Join(", ", list.Take(3).Select(e => e.Name));
            // Five expenses read as three names plus " and 2 more".
            var more = list.Count > 3 ? $" and {list.Count - 3} more" : "";
            // One template without AutoPost is enough to switch the whole notice to the
            // record-by-hand wording.
            var anyManual = list.Any(e => !e.AutoPost);
            notices.Add(new BusinessNotice(grp.Key,
                UserNoticeType.ExpenseDue,
                $"{list.Count} monthly expense{Plural(list.Count)} due soon · ৳{total:#,0.##}",
                names + more + "." + (anyManual ? " Open Expenses to record them." : " They post by themselves on the day."),
                "/expenses"));
        }
    }
}
