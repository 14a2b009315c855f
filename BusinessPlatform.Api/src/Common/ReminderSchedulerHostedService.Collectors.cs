using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Common;

public sealed partial class ReminderSchedulerHostedService : BackgroundService
{
    /// <summary>Active stocked products whose on-hand quantity has fallen below their reorder
    /// level, one summary notice per business. A reorder level of 0 switches the check off.</summary>
    private static async Task CollectLowStockAsync(AppDbContext db, List<BusinessNotice> notices, CancellationToken ct)
    {
        var low = await (from p in db.Products.IgnoreQueryFilters().AsNoTracking()
                         where p.IsActive && !p.IsService && p.ReorderLevel > 0
                         let onHand = db.StockBalances.IgnoreQueryFilters()
                             .Where(b => b.ProductId == p.Id && b.BusinessId == p.BusinessId)
                             .Sum(b => (decimal?)b.QtyBase) ?? 0m
                         where onHand < p.ReorderLevel
                         select new { p.BusinessId, p.Name })
            .ToListAsync(ct);

        foreach (var grp in low.GroupBy(r => r.BusinessId))
        {
            var list = grp.ToList();
            var names = string.Join(", ", list.Take(3).Select(r => r.Name));
            var more = list.Count > 3 ? $" and {list.Count - 3} more" : "";
            notices.Add(new BusinessNotice(grp.Key, UserNoticeType.LowStock,
                $"{list.Count} product{Plural(list.Count)} low on stock",
                names + more + ". Reorder before they run out.",
                "/inventory?filter=low"));
        }
    }

    /// <summary>Custom reminders still pending whose date has come, one notice each; returns their
    /// ids so the caller marks them sent once fan-out has finished.</summary>
    private static async Task<List<Guid>> CollectCustomRemindersAsync(
        AppDbContext db, DateOnly today, List<BusinessNotice> notices, CancellationToken ct)
    {
        var due = await db.CustomReminders.IgnoreQueryFilters().AsNoTracking()
            .Where(r => r.Status == ReminderStatus.Pending && r.RemindOn <= today)
            .Select(r => new { r.Id, r.BusinessId, r.Title, r.Note })
            .ToListAsync(ct);

        // Each reminder is its own notice, so its dedupe key carries its id.
        notices.AddRange(due.Select(r => new BusinessNotice(r.BusinessId, UserNoticeType.CustomReminder,
            r.Title, string.IsNullOrWhiteSpace(r.Note) ? r.Title : r.Note!, "/reminders", $"custom:{r.Id}")));
        return due.Select(r => r.Id).ToList();
    }
}
