/*
 * Builds a staff performance summary for a date range, covering discounts given, invoices
 * cancelled, returns created and, optionally, cash drawer differences per user. The three sales
 * queries and the drawer lookup are all started before any is awaited. Their user ids are then
 * merged so display names can be fetched in one call. Everything is passed to
 * StaffWatchRows.Build, and every query honours the optional _branch filter.
 */
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    // ── Staff performance =================================================

    private async Task<StaffWatch> StaffWatchUncached(DateOnly from, DateOnly to, bool withDrawers, CancellationToken ct)
    {
        // Dates are read as local days at UTC+6, so local midnight becomes 18:00 UTC the previous
        // day, and the end bound is the next day's midnight, used exclusively.
        var startUtc = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(6)).ToUniversalTime();
        var endUtc = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.FromHours(6)).ToUniversalTime();
        // Discounts count only issued invoices dated inside the inclusive range with a positive
        // discount, grouped by the creating user.
        var discountTask = Q((db, c) => db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Date >= from && i.Date <= to && i.Status != DocumentStatus.Cancelled
                        && i.Status != DocumentStatus.Draft && i.DiscountTotal > 0)
            .GroupBy(i => i.CreatedByUserId)
            .Select(g => new UserSum(g.Key, g.Count(), g.Sum(x => x.DiscountTotal))).ToListAsync(c), ct);
        // Cancellations are matched by cancellation instant, not invoice date, and skip invoices
        // that were replaced or have a delivery stage of Returned.
        var cancelledTask = Q((db, c) => db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(i => i.Status == DocumentStatus.Cancelled
                        && i.CancelledAtUtc >= startUtc && i.CancelledAtUtc < endUtc
                        && i.ReplacedByInvoiceId == null && i.DeliveryStage != DeliveryStage.Returned)
            .GroupBy(i => i.CancelledByUserId)
            .Select(g => new UserSum(g.Key, g.Count(), g.Sum(x => x.GrandTotal))).ToListAsync(c), ct);
        // A return is valued at GoodsTotal when positive, otherwise at GrandTotal.
        var returnsTask = Q((db, c) => db.SalesReturns.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(r => r.Date >= from && r.Date <= to && r.Status != DocumentStatus.Cancelled)
            .GroupBy(r => r.CreatedByUserId)
            .Select(g => new UserSum(g.Key, g.Count(), g.Sum(x => x.GoodsTotal > 0 ? x.GoodsTotal : x.GrandTotal))).ToListAsync(c), ct);
        var drawersTask = withDrawers ? DrawerDifferencesAsync(from, to, ct) : Task.FromResult(new List<UserDrawer>());
        var discountByUser = await discountTask;
        var cancelledByUser = await cancelledTask;
        var returnsByUser = await returnsTask;
        var drawers = await drawersTask;
        // Null ids and Guid.Empty are dropped and duplicates removed, so each user is looked up
        // once.
        var ids = discountByUser.Select(x => x.UserId).Concat(cancelledByUser.Select(x => x.UserId))
            .Concat(returnsByUser.Select(x => x.UserId)).Concat(drawers.Select(x => (Guid?)x.UserId))
            .OfType<Guid>().Where(id => id != Guid.Empty).Distinct().ToList();
        IReadOnlyDictionary<Guid, string> names = new Dictionary<Guid, string>();
        // With no ids, names stays empty and no scope is created.
        if (ids.Count > 0)
        {
            using var scope = _scopes.CreateScope();
            names = await scope.ServiceProvider.GetRequiredService<IUserDirectory>().GetDisplayNamesAsync(ids, ct);
        }
        var rows = StaffWatchRows.Build(discountByUser, cancelledByUser, returnsByUser, drawers, withDrawers, names);
        return new StaffWatch(from, to, rows);
    }

}
