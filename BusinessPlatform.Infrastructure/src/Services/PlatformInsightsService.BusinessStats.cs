/*
 * Computes per-business activity statistics for a batch of business ids with six grouped count and
 * sum queries, then merges them into one record per requested id. Each query yields rows only for
 * businesses that have matching data. The final loop fills in zeros, or a null last invoice date,
 * for any id a query left out.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformInsightsService : IPlatformInsightsService
{
    private async Task<Dictionary<Guid, BusinessStats>> GetStatsAsync(
        IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        var result = new Dictionary<Guid, BusinessStats>();
        // Empty input returns an empty dictionary without touching the database.
        if (ids.Count == 0) return result;

        // Invoices dated on or after this cutoff feed the 30-day figures. If today is the 31st,
        // the cutoff is the 1st, and an invoice dated the 1st counts.
        var since30 = PlatformClock.Today().AddDays(-30);

        // Counting aggregates that need IgnoreQueryFilters (HasQueryFilter IsDeleted)
        var products = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => ids.Contains(p.BusinessId) && !p.IsDeleted)
            .GroupBy(p => p.BusinessId)
            .Select(g => new { Id = g.Key, Total = g.Count(), Services = g.Count(p => p.IsService) })
            .ToDictionaryAsync(x => x.Id, x => x, ct);

        // The system walk-in party is left out, so only real customer or supplier parties are
        // counted.
        var parties = await _db.Parties.IgnoreQueryFilters().AsNoTracking()
            .Where(p => ids.Contains(p.BusinessId) && !p.IsDeleted && !p.IsSystemWalkIn)
            .GroupBy(p => p.BusinessId)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, ct);

        // Cancelled invoices are excluded from every figure here, including the last invoice date.
        var invoices = await _db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(i => ids.Contains(i.BusinessId) && i.Status != DocumentStatus.Cancelled)
            .GroupBy(i => i.BusinessId)
            .Select(g => new
            {
                Id = g.Key,
                Docs = g.Count(),
                Value = g.Sum(i => i.GrandTotal),
                Docs30 = g.Count(i => i.Date >= since30),
                Value30 = g.Sum(i => i.Date >= since30 ? i.GrandTotal : 0m),
                Last = g.Max(i => i.Date)
            })
            .ToDictionaryAsync(x => x.Id, x => x, ct);

        var purchases = await _db.Purchases.IgnoreQueryFilters().AsNoTracking()
            .Where(p => ids.Contains(p.BusinessId) && p.Status != DocumentStatus.Cancelled)
            .GroupBy(p => p.BusinessId)
            .Select(g => new { Id = g.Key, Docs = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Docs, ct);

        // Members are filtered only on IsActive, with no deleted check, unlike products, parties
        // and employees.
        var members = await _db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
            .Where(m => ids.Contains(m.BusinessId) && m.IsActive)
            .GroupBy(m => m.BusinessId)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, ct);

        var employees = await _db.Employees.IgnoreQueryFilters().AsNoTracking()
            .Where(e => ids.Contains(e.BusinessId) && !e.IsDeleted && e.IsActive)
            .GroupBy(e => e.BusinessId)
            .Select(g => new { Id = g.Key, Count = g.Count() })
            .ToDictionaryAsync(x => x.Id, x => x.Count, ct);

        // The loop runs over the requested ids, not the query results, so every id gets an entry
        // even with no data. Duplicate ids just rewrite the same key.
        foreach (var id in ids)
        {
            var p = products.GetValueOrDefault(id);
            var inv = invoices.GetValueOrDefault(id);
            // Goods are total products minus services. Ten products with three services gives
            // seven goods and three services.
            result[id] = new BusinessStats(
                (p?.Total ?? 0) - (p?.Services ?? 0), p?.Services ?? 0,
                parties.GetValueOrDefault(id),
                members.GetValueOrDefault(id),
                employees.GetValueOrDefault(id),
                inv?.Docs ?? 0, inv?.Value ?? 0m,
                inv?.Docs30 ?? 0, inv?.Value30 ?? 0m,
                purchases.GetValueOrDefault(id), inv?.Last);
        }
        return result;
    }
}
