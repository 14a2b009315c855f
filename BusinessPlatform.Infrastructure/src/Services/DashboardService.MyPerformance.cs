using System.Globalization;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    /// <summary>
    /// Personal sales performance for the signed-in user: today's and this month's sales and
    /// bill counts, plus the collected and due money. Returns null when not signed in.
    /// <para>
    /// All aggregates are folded into <b>one round-trip</b>: this user's non-void invoices of the
    /// current month are filtered first, then grouped into a single row.
    /// </para>
    /// </summary>
    private async Task<MyPerformance?> MyPerformanceAsync(DateOnly asOf, CancellationToken ct)
    {
        // Without a signed-in user there is no "mine" to scope by, so this tile stays empty.
        if (!_user.IsAuthenticated) return null;
        var userId = _user.UserId;
        var monthStart = new DateOnly(asOf.Year, asOf.Month, 1);

        // Grouping on a constant folds all the month's matching invoices into one row, so today's
        // and the month's figures come from a single round trip.
        var agg = await Q(async (db, c) =>
        {
            return await db.SalesInvoices.AsNoTracking()
                .Where(x => _branch == null || x.BranchId == _branch)
                .Where(i => i.Date >= monthStart && i.Date <= asOf && i.Status != DocumentStatus.Cancelled)
                .Where(i => i.CreatedByUserId == userId)
                .GroupBy(_ => 1)
                .Select(g => new MineAgg(
                    g.Sum(x => x.Date == asOf ? (x.GrandTotal - x.ReimbursableTotal - x.ConsignmentTotal) : 0m),
                    g.Sum(x => x.Date == asOf ? 1 : 0),
                    g.Sum(x => (x.GrandTotal - x.ReimbursableTotal - x.ConsignmentTotal)),
                    g.Count(),
                    g.Sum(x => x.PaidAmount),
                    g.Sum(x => (x.GrandTotal - x.PaidAmount - x.RewardRedeemed - x.ReturnSettled))))
                .SingleOrDefaultAsync(c);
        }, ct);
        // No matching invoices means no group row, so a zeroed record is returned rather than
        // null. Null is kept only for the signed-out case.
        if (agg is null) return new MyPerformance(0m, 0, 0m, 0, 0m, 0m, 0m);

        var due = agg.Due;
        // Due is clamped at zero so overpayment never shows as negative. Average bill is month
        // sales over month bills, for example 9000 over 6 gives 1500, and it is 0 when there are
        // no bills, which avoids dividing by zero.
        return new MyPerformance(
            agg.SalesToday, agg.BillsToday, agg.SalesMonth, agg.BillsMonth, agg.Collected,
            Math.Max(0, due),
            agg.BillsMonth == 0 ? 0m : agg.SalesMonth / agg.BillsMonth);
    }

}
