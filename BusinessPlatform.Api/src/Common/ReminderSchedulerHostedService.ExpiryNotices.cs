/*
 * Builds one stock-expiry notice for each business that has stock with a positive quantity
 * expiring within that business's alert window, or already expired. Each business's window is read
 * from its "inv.expiryAlertDays" setting and defaults to 60 days. The widest window bounds two
 * queries over stock balances of all businesses, with query filters ignored: a per-expiry-date
 * count, then a product-joined list used for sample lines. Each notice is appended to the caller's
 * list.
 */
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Infrastructure.Persistence;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Common;

public sealed partial class ReminderSchedulerHostedService : BackgroundService
{
    private static async Task CollectExpiryNoticesAsync(AppDbContext db, DateOnly today, List<BusinessNotice> notices, CancellationToken ct)
    {
        var settings = await db.BusinessSettings.AsNoTracking().IgnoreQueryFilters()
            .Where(s => s.Key == "inv.expiryAlertDays").Select(s => new { s.BusinessId, s.Value }).ToListAsync(ct);
        // When a business has several rows for the key, only the first value is parsed.
        var windows = settings.GroupBy(s => s.BusinessId)
            .ToDictionary(g => g.Key, g => ExpiryAlert.Parse(g.First().Value));
        int WindowFor(Guid businessId) => windows.GetValueOrDefault(businessId, 60);
        // Including 60 keeps the cutoff at least as wide as the default: windows of 30 and 90 give
        // today plus 90 days.
        var widest = today.AddDays(windows.Values.Append(60).Max());
        var expiring = await db.StockBalances.AsNoTracking().IgnoreQueryFilters()
            .Where(b => b.ExpiryDate != null && b.ExpiryDate <= widest && b.QtyBase > 0)
            .GroupBy(b => new { b.BusinessId, b.ExpiryDate })
            .Select(g => new { g.Key.BusinessId, ExpiryDate = g.Key.ExpiryDate.Value, Count = g.Count() })
            .ToListAsync(ct);

        // The count query reaches the widest cutoff, so each business is checked against its own
        // window here before any detail query runs.
        var due = expiring.Where(r => r.ExpiryDate <= today.AddDays(WindowFor(r.BusinessId)))
            .Select(r => r.BusinessId).Distinct().ToList();
        if (due.Count > 0)
        {
            // Ordering by expiry date makes the samples taken later the earliest-expiring batches.
            var items = await (from b in db.StockBalances.AsNoTracking().IgnoreQueryFilters()
                               join p in db.Products.AsNoTracking().IgnoreQueryFilters() on b.ProductId equals p.Id
                               where due.Contains(b.BusinessId) && b.ExpiryDate != null && b.ExpiryDate <= widest && b.QtyBase > 0
                               orderby b.ExpiryDate
                               select new { b.BusinessId, p.Name, b.BatchNo, ExpiryDate = b.ExpiryDate.Value })
                .ToListAsync(ct);
            var byShop = items.GroupBy(r => r.BusinessId).ToDictionary(g => g.Key, g => g.ToList());
            foreach (var shop in expiring.GroupBy(r => r.BusinessId))
            {
                var window = WindowFor(shop.Key);
                var limit = today.AddDays(window);
                var rows = shop.Where(r => r.ExpiryDate <= limit).ToList();
                var total = rows.Sum(r => r.Count);
                // Skips businesses whose fetched rows all lie beyond their own, narrower window.
                if (total == 0) continue;
                // Only dates before today count as expired, so a batch expiring today is counted
                // as fresh.
                var already = rows.Where(r => r.ExpiryDate < today).Sum(r => r.Count);
                var fresh = total - already;
                // For example, fresh 2 and already 1 with a 30-day window gives "2 stock batches
                // expire within 30 days and 1 already expired."
                var message = already != 0
                    ? (fresh != 0
                        ? $"{fresh} stock batch{(fresh == 1 ? "" : "es")} expire{(fresh == 1 ? "s" : "")} within {window} days and {already} already expired. Sell the first, write off the rest."
                        : $"{already} stock batch{(already == 1 ? " has" : "es have")} already expired. Write {(already == 1 ? "it" : "them")} off.")
                    : $"{fresh} stock batch{(fresh == 1 ? "" : "es")} expire{(fresh == 1 ? "s" : "")} within {window} days. Sell these first.";
                var samples = byShop.GetValueOrDefault(shop.Key)?
                    .Where(i => i.ExpiryDate <= limit).Take(3)
                    .Select(i => $"{i.Name}{(string.IsNullOrWhiteSpace(i.BatchNo) ? "" : $" (lot {i.BatchNo})")} {ExpiryText(i.ExpiryDate)}")
                    .ToList() ?? new List<string>();
                if (samples.Count > 0)
                    message = $"{message} {string.Join("; ", samples)}{(total > samples.Count ? "; …" : ".")}";
                // The title says "expired" only when every counted batch has already expired.
                notices.Add(new BusinessNotice(shop.Key, UserNoticeType.StockExpiry,
                    $"{total} batch{(total == 1 ? "" : "es")} {(fresh != 0 ? "expiring soon" : "expired")}", message, "/reports/expiry", null));
            }
        }
    }
}
