using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Read-only aggregates backing the dashboard, scoped to the current branch when one is set.
/// The sales-return adjustment subtracts returns listed by <c>ReturnEvents.CancelledIn</c>,
/// composed into the same EF query.
/// </summary>
public sealed partial class DashboardService : IDashboardService
{
    /// <summary>
    /// Sales returns dated within the range, less the returns cancelled within the range. A return counts
    /// its goods total when that is positive, otherwise its grand total.
    /// </summary>
    private async Task<decimal> SalesReturnNetAsync(AppDbContext db, DateOnly from, DateOnly to, CancellationToken c)
    {
        // Shared by both sums so the branch filter applies to gross and cancelled alike.
        var returns = db.SalesReturns.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch);

        // The (decimal?) cast makes SumAsync return null rather than throw on an empty set;
        // GetValueOrDefault turns that into 0. Example: goods 0, grand 120 counts 120.
        var gross = (await returns
            .Where(r => r.Date >= from && r.Date <= to)
            .SumAsync(r => (decimal?)(r.GoodsTotal > 0 ? r.GoodsTotal : r.GrandTotal), c)).GetValueOrDefault();

        // Cancellations are matched by the date of the cancel event, not the return date, so a
        // return dated before the range but cancelled inside it is still subtracted.
        var cancelled = (await returns
            .Where(r => ReturnEvents.CancelledIn(db, from, to).Any(x => x.ReturnId == r.Id))
            .SumAsync(r => (decimal?)(r.GoodsTotal > 0 ? r.GoodsTotal : r.GrandTotal), c)).GetValueOrDefault();

        // Can go negative when cancellations in the range exceed returns dated in it.
        return gross - cancelled;
    }

    /// <summary>
    /// Expense cashbook entries that are not void, plus the cost of sale of invoices within the range that are
    /// either not void or already delivered.
    /// </summary>
    private async Task<decimal> CostOfSalesAsync(AppDbContext db, DateOnly from, DateOnly to, CancellationToken c)
    {
        var cashbook = (await db.CashbookEntries.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(e => e.Date >= from && e.Date <= to && e.Kind == CashbookKind.Expense && e.Status != DocumentStatus.Cancelled)
            .SumAsync(e => (decimal?)e.Amount, c)).GetValueOrDefault();

        var saleCost = (await db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Date >= from && i.Date <= to &&
                        (i.Status != DocumentStatus.Cancelled || i.DeliveryStage == DeliveryStage.Delivered) &&
                        i.SaleCostTotal > 0)
            .SumAsync(i => (decimal?)i.SaleCostTotal, c)).GetValueOrDefault();

        return cashbook + saleCost;
    }
}
