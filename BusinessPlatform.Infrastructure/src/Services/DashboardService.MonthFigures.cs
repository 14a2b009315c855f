using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class DashboardService : IDashboardService
{
    private Task<PeriodFigures> ThisMonthFiguresAsync(MonthWindows w, CancellationToken ct)
        => FiguresAsync(w.ThisFrom, w.ThisTo, ct);

    /// <summary>Last month so far (for the month's own day, sliced so the
    /// ratio compares like to like), last month in full, and the same month
    /// a year back.</summary>
    private async Task<PastWindows> PastWindowsAsync(MonthWindows w, CancellationToken ct)
    {
        // All three windows are started before any is awaited, so their queries run concurrently;
        // each FiguresAsync call must therefore use its own context, since one EF Core context
        // cannot run overlapping queries.
        var lastSoFar = FiguresAsync(w.LastFrom, w.LastSoFarTo, ct);
        var lastMonth = FiguresAsync(w.LastFrom, w.LastTo, ct);
        var yearAgo = FiguresAsync(w.YearAgoFrom, w.YearAgoTo, ct);
        return new PastWindows(await lastSoFar, await lastMonth, await yearAgo);
    }

    /// <summary>
    /// Any kind other than "sales" or "purchase", null included, reads payments. Ids not found are
    /// simply absent from the result, and an empty id list yields an empty list.
    /// </summary>
    private static Task<List<DocumentNumber>> OpenNumbersAsync(
        AppDbContext db, List<Guid> ids, string? kind, CancellationToken ct)
        => kind switch
        {
            "sales" => db.SalesInvoices.AsNoTracking()
                .Where(x => ids.Contains(x.Id)).Select(x => new DocumentNumber(x.Id, x.Number)).ToListAsync(ct),
            "purchase" => db.Purchases.AsNoTracking()
                .Where(x => ids.Contains(x.Id)).Select(x => new DocumentNumber(x.Id, x.Number)).ToListAsync(ct),
            _ => db.Payments.AsNoTracking()
                .Where(x => ids.Contains(x.Id)).Select(x => new DocumentNumber(x.Id, x.Number)).ToListAsync(ct),
        };

    private sealed record DocumentNumber(Guid Id, string Number);

    /// <summary>A null-safe sum: it is <c>Sum(x => (decimal?)…)</c>, so the
    /// nulls maths through and an empty window comes out as zero.</summary>
    private async Task<decimal> SalesEarnedAsync(AppDbContext db, DateOnly from, DateOnly to, CancellationToken ct)
        => (await db.SalesInvoices.AsNoTracking()
            .Where(x => _branch == null || x.BranchId == _branch)
            .Where(SalesEarned.Between(from, to))
            .SumAsync(i => (decimal?)(i.GrandTotal - i.ReimbursableTotal - i.ConsignmentTotal), ct))
            .GetValueOrDefault();
}
