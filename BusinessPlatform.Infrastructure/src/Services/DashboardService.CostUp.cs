/*
 * Builds a report from the landed costs of products bought recently, together with their current
 * prices. CostUpUncached sets the date windows, loads the cost lines, returns an empty report when
 * there are none, and otherwise loads prices for just those products before passing both lists to
 * CostUp.Build.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    // ── COST BLOCK ──
    private Task<List<CostUp.Line>> LoadCostLinesAsync(AppDbContext db, DateOnly lookback, DateOnly recentFrom, DateOnly asOf, CancellationToken cc)
    {
        // Posted bills from the active branch, or from all branches when none is set, dated
        // lookback through asOf inclusive. This query stays unexecuted and is reused below.
        var bills = db.Purchases.AsNoTracking()
            .Where(p => (_branch == null || p.BranchId == _branch)
                        && p.Status != DocumentStatus.Cancelled && p.Status != DocumentStatus.Draft
                        && p.Date >= lookback && p.Date <= asOf);

        // Product and variant pairs that have positive-quantity lines on bills dated recentFrom or
        // later.
        var recentItems = db.PurchaseLines.AsNoTracking()
            .Where(l => l.Qty > 0m && l.QtyBase > 0m
                        && bills.Any(p => p.Id == l.PurchaseId && p.Date >= recentFrom))
            .Select(l => new { l.ProductId, l.VariantId });

        // Pulls the full lookback history for those pairs, so each recent item comes with its
        // earlier costs.
        return (from l in db.PurchaseLines.AsNoTracking()
                join p in bills on l.PurchaseId equals p.Id
                where l.Qty > 0m && l.QtyBase > 0m
                      && recentItems.Any(r => r.ProductId == l.ProductId && r.VariantId == l.VariantId)
                select new CostUp.Line(l.ProductId, l.VariantId, p.Date, p.CreatedAtUtc, l.LandedUnitCost))
            .ToListAsync(cc);
    }

    private async Task<CostUpReport> CostUpUncached(DateOnly asOf, CancellationToken ct)
    {
        // The recent window's cost lines, judged against the lookback before them.
        var recentFrom = asOf.AddDays(-(CostUp.RecentDays - 1));
        // For example, with RecentDays 7 and asOf on the 31st, recentFrom falls on the 25th, which
        // gives seven inclusive days.
        var lookback = asOf.AddDays(-CostUp.LookbackDays);
        var lines = await Q((db, c) => LoadCostLinesAsync(db, lookback, recentFrom, asOf, c), ct);
        // With no cost lines there is no product to price, so the price query is skipped.
        if (lines.Count == 0) return new CostUpReport(0, []);
        var productIds = lines.Select(l => l.ProductId).Distinct().ToList();
        var prices = await Q((db, c) => LoadCurrentPricesAsync(db, productIds, c), ct);
        return CostUp.Build(lines, prices);
    }
}
