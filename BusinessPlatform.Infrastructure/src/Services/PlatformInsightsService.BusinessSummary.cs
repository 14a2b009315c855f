/*
 * Builds the platform-wide business summary from a series of aggregate queries on one database
 * context, each awaited in turn, so they run one after another. Every query turns off global query
 * filters and applies its own exclusions for deletion, cancellation and demo accounts. Module
 * totals collapse to one row per query, and per-business 90-day revenue is bucketed into size
 * bands. All of it then goes into a single DTO.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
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

/// <summary>
/// The operator-level dashboard numbers: headcount and document/value volumes per module
/// (not per business) across every non-demo, non-deleted business, plus the business type
/// and size mix. Soft-deleted rows and seeded demo businesses don't count.
/// </summary>
public sealed partial class PlatformInsightsService : IPlatformInsightsService
{
    private async Task<PlatformBusinessSummaryDto> LoadBusinessSummaryAsync(CancellationToken ct)
    {
        // This cutoff is a UTC instant checked against business creation times, while since30 and
        // since90 come from PlatformClock and are checked against invoice dates.
        var last30 = DateTimeOffset.UtcNow.AddDays(-30);
        var since90 = PlatformClock.Today().AddDays(-90);
        var since30 = PlatformClock.Today().AddDays(-30);
        // Demo owner ids exclude businesses and memberships by user, while demo business ids
        // exclude module rows by business.
        var demoOwners = DemoAccounts.OwnerIds(_db);
        var demoShops = DemoAccounts.BusinessIds(_db);

        // Because query filters are ignored, the explicit IsDeleted checks are what drop
        // soft-deleted rows; queries without one rely only on their other conditions.
        var types = await _db.Businesses.IgnoreQueryFilters().AsNoTracking()
            .Where(b => !b.IsDeleted && !demoOwners.Contains(b.OwnerUserId))
            .GroupBy(b => b.Type)
            .Select(g => new
            {
                Type = g.Key,
                Count = g.Count(),
                Active = g.Count(b => b.IsActive),
                New30 = g.Count(b => b.CreatedAtUtc >= last30),
            })
            .ToListAsync(ct);

        // Grouping on a constant puts every matching row into one group, so several counts come
        // from one query; with no rows there is no group, the result is null, and the ?? 0
        // fallbacks below apply.
        var products = await _db.Products.IgnoreQueryFilters().AsNoTracking()
            .Where(p => !p.IsDeleted && !demoShops.Contains(p.BusinessId))
            .GroupBy(_ => 1)
            .Select(g => new { Total = g.Count(), Services = g.Count(p => p.IsService) })
            .SingleOrDefaultAsync(ct);

        // A party of kind Both counts as both a customer and a supplier, so Customers plus
        // Suppliers can exceed Total.
        var parties = await _db.Parties.IgnoreQueryFilters().AsNoTracking()
            .Where(p => !p.IsDeleted && !p.IsSystemWalkIn && !demoShops.Contains(p.BusinessId))
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Total = g.Count(),
                Customers = g.Count(p => p.Kind == PartyKind.Customer || p.Kind == PartyKind.Both),
                Suppliers = g.Count(p => p.Kind == PartyKind.Vendor || p.Kind == PartyKind.Both),
            })
            .SingleOrDefaultAsync(ct);

        // Value30 sums a conditional expression, so all-time and last-30-day figures come from the
        // same pass.
        var sales = await _db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(i => i.Status != DocumentStatus.Cancelled && !demoShops.Contains(i.BusinessId))
            .GroupBy(_ => 1)
            .Select(g => new
            {
                Docs = g.Count(),
                Value = g.Sum(i => i.GrandTotal),
                Docs30 = g.Count(i => i.Date >= since30),
                Value30 = g.Sum(i => i.Date >= since30 ? i.GrandTotal : 0m),
            })
            .SingleOrDefaultAsync(ct);

        var purchases = await _db.Purchases.IgnoreQueryFilters().AsNoTracking()
            .Where(p => p.Status != DocumentStatus.Cancelled && !demoShops.Contains(p.BusinessId))
            .GroupBy(_ => 1)
            .Select(g => new { Docs = g.Count(), Value = g.Sum(p => p.GrandTotal) })
            .SingleOrDefaultAsync(ct);

        var employees = await _db.Employees.IgnoreQueryFilters().AsNoTracking()
            .CountAsync(e => !e.IsDeleted && e.IsActive && !demoShops.Contains(e.BusinessId), ct);

        // Distinct user ids mean a person active in three businesses counts once.
        var members = await _db.BusinessMembers.IgnoreQueryFilters().AsNoTracking()
            .Where(m => m.IsActive && !demoOwners.Contains(m.AegisUserId))
            .Select(m => m.AegisUserId)
            .Distinct()
            .CountAsync(ct);

        // Only businesses with at least one non-cancelled invoice in the last 90 days get a row
        // here.
        var revenue90 = await _db.SalesInvoices.IgnoreQueryFilters().AsNoTracking()
            .Where(i => i.Status != DocumentStatus.Cancelled && i.Date >= since90 && !demoShops.Contains(i.BusinessId))
            .GroupBy(i => i.BusinessId)
            .Select(g => new { BusinessId = g.Key, Value = g.Sum(i => i.GrandTotal) })
            .ToListAsync(ct);

        // Counts every non-deleted, non-demo business, active or not.
        var total = types.Sum(t => t.Count);
        var trading = await TradingCountAsync(since30, ct);

        var sized = revenue90
            .Select(t => (Size: SizeOf(t.Value), Monthly: MonthlyOf(t.Value)))
            .ToList();
        // Bands are listed large, medium, small, then dormant, which is total minus businesses
        // with 90-day revenue: with 50 businesses and 35 revenue rows, dormant is 15. The clamp
        // keeps it at zero or above, since the two sets are filtered differently.
        var sizes = new[] { "large", "medium", "small" }
            .Select(size => new BusinessSizeCountDto(
                size,
                sized.Count(s => s.Size == size),
                sized.Where(s => s.Size == size).Sum(s => s.Monthly)))
            .Append(new BusinessSizeCountDto("dormant", Math.Max(0, total - sized.Count), 0m))
            .ToList();

        // Goods are products minus services. Types are ordered by count, largest first.
        return new PlatformBusinessSummaryDto(
            total,
            types.Sum(t => t.Active),
            types.Sum(t => t.New30),
            trading,
            (products?.Total ?? 0) - (products?.Services ?? 0),
            products?.Services ?? 0,
            parties?.Total ?? 0,
            parties?.Customers ?? 0,
            parties?.Suppliers ?? 0,
            sales?.Docs ?? 0,
            Round(sales?.Value ?? 0m),
            purchases?.Docs ?? 0,
            Round(purchases?.Value ?? 0m),
            sales?.Docs30 ?? 0,
            Round(sales?.Value30 ?? 0m),
            employees,
            members,
            await CurrencyAsync(ct),
            types.Where(t => t.Count > 0)
                .Select(t => new BusinessTypeCountDto(t.Type, t.Count))
                .OrderByDescending(t => t.Count)
                .ToList(),
            sizes);
    }
}
