/*
 * Computes dashboard figures for one day or an inclusive date range, each as a database-side sum
 * filtered to the branch in _branch, or to all branches when it is null. Profit adds non-voided
 * cashbook income to the positive sale cost totals of invoices that are not cancelled or are
 * digitized. The sales figure sums return values and subtracts those of returns matched by
 * cancellation events. Each sum is cast to decimal? so that an empty set gives null, which is then
 * taken as zero.
 */
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Sales;
using TenantOrgs = BusinessPlatform.Domain.Tenants.Organizations;
using Microsoft.EntityFrameworkCore;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    /// <summary>
    /// Uses the same rule as GetProfitAsync with both bounds at asOf, so a cancelled invoice still
    /// counts when its delivery stage is DigitizedInNs365.
    /// </summary>
    private async Task<decimal> GetProfitTodayAsync(AppDbContext db, DateOnly asOf, CancellationToken ct)
    {
        var income = await db.CashbookEntries.AsNoTracking()
                         .Where(x => _branch == null || x.BranchId == _branch)
                         .Where(e => e.Date == asOf && e.Kind == CashbookEntryKind.Income && e.Status != CashbookEntryStatus.Voided).SumAsync(e => (decimal?)e.Amount, ct) ?? 0m;
        var costs = await db.SalesInvoices.AsNoTracking()
                        .Where(x => _branch == null || x.BranchId == _branch)
                        .Where(i => i.Date == asOf && (i.Status != InvoiceStatus.Cancelled || i.DeliveryStage == DeliveryStage.DigitizedInNs365) && i.SaleCostTotal > 0)
                        .SumAsync(i => (decimal?)i.SaleCostTotal, ct) ?? 0m;
        return income + costs;
    }

    private async Task<decimal?> GetTotalSalesAsync(AppDbContext db, DateOnly pFrom, DateOnly pTo, CancellationToken ct)
    {
        // Takes GoodsTotal when it is positive and GrandTotal otherwise; a return with GoodsTotal
        // 0 and GrandTotal 50 adds 50.
        var goods = await db.SalesReturns.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(r => r.Date >= pFrom && r.Date <= pTo)
            .SumAsync(r => (decimal?)(r.GoodsTotal > 0 ? r.GoodsTotal : r.GrandTotal), ct);

        // Selects returns only through ReturnEvents.CancelledIn for the period, with no filter on
        // the return's own date.
        var cancelled = await db.SalesReturns.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(r => ReturnEvents.CancelledIn(db, pFrom, pTo).Any(x => x.ReturnId == r.Id))
            .SumAsync(r => (decimal?)(r.GoodsTotal > 0 ? r.GoodsTotal : r.GrandTotal), ct);

        // Never null despite the nullable return type; with no matching rows the result is 0.
        return (goods ?? 0) - (cancelled ?? 0);
    }

    private async Task<decimal> GetProfitAsync(AppDbContext db, DateOnly pFrom, DateOnly pTo, CancellationToken ct)
    {
        var income = await db.CashbookEntries.AsNoTracking()
                         .Where(x => _branch == null || x.BranchId == _branch)
                         .Where(e => e.Date >= pFrom && e.Date <= pTo && e.Kind == CashbookEntryKind.Income && e.Status != CashbookEntryStatus.Voided).SumAsync(e => (decimal?)e.Amount, ct) ?? 0m;
        var costs = await db.SalesInvoices.AsNoTracking()
                        .Where(x => _branch == null || x.BranchId == _branch)
                        .Where(i => i.Date >= pFrom && i.Date <= pTo && (i.Status != InvoiceStatus.Cancelled || i.DeliveryStage == DeliveryStage.DigitizedInNs365) && i.SaleCostTotal > 0)
                        .SumAsync(i => (decimal?)i.SaleCostTotal, ct) ?? 0m;
        return income + costs;
    }
}
