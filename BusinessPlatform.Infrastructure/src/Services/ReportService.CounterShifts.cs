/*
 * Builds the counter-shift report for a date range in the business's local time. Shifts opened in
 * the range are loaded first, optionally limited to one branch. Their non-cancelled invoice counts
 * and totals, counter and branch names, and opener display names are then looked up. The results
 * form one row per shift and one summary per counter, plus overall totals.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<CounterShiftReport> CounterShiftsAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Awaited before _branch is read in the shift filter below; a null _branch lets shifts
        // from every branch through.
        await ScopeBranchAsync(ct);
        // Both range bounds use the business clock's current offset, so local midnights become UTC
        // instants; with offset +03:30 a single-day range starts at 20:30 UTC the previous day and
        // spans 24 hours.
        var offset = (await BusinessClock.NowAsync(_db, ct)).Offset;
        var fromUtc = new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue), offset).ToUniversalTime();
        // The end bound is the midnight after `to`, and the filter uses `<`, so the whole last day
        // is included.
        var toUtc = new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue), offset).ToUniversalTime();

        var shifts = await _db.CounterShifts.AsNoTracking()
            .Where(s => s.OpenedAtUtc >= fromUtc && s.OpenedAtUtc < toUtc
                     && (_branch == null || s.BranchId == _branch))
            .OrderByDescending(s => s.OpenedAtUtc)
            .Select(s => new
            {
                s.Id, s.Number, s.CounterId, s.BranchId, s.Status, s.OpenedByUserId,
                s.OpenedAtUtc, s.ClosedAtUtc, s.OpeningFloat, s.ClosingBook, s.CountedCash, s.Difference
            })
            .ToListAsync(ct);

        var shiftIds = shifts.Select(s => s.Id).ToList();
        // An empty shift list skips the query and yields an empty dictionary. Otherwise cancelled
        // invoices are excluded, and invoices are grouped per shift into a count and a GrandTotal
        // sum.
        var sales = shiftIds.Count == 0
            ? new()
            : await _db.SalesInvoices.AsNoTracking()
                .Where(i => i.ShiftId != null && shiftIds.Contains(i.ShiftId.Value)
                         && i.Status != DocumentStatus.Cancelled)
                .GroupBy(i => i.ShiftId!.Value)
                .Select(g => new { ShiftId = g.Key, N = g.Count(), Total = g.Sum(x => x.GrandTotal) })
                .ToDictionaryAsync(x => x.ShiftId, ct);

        // آمار به ازای هر صندوق (مجموع فروش/کسری/اضافه)
        var counterIds = shifts.Select(s => s.CounterId).Distinct().ToList();
        // Global query filters are bypassed for counters and branches, so names resolve for every
        // counter the shifts point at.
        var counters = await _db.Counters.IgnoreQueryFilters().AsNoTracking()
            .Where(c => counterIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name, c.BranchId, c.BusinessId })
            .ToListAsync(ct);
        var tenantBranchIds = await _db.Branches.IgnoreQueryFilters().AsNoTracking()
            .Where(b => counters.Select(c => c.BranchId).Contains(b.Id))
            .Select(b => new { b.Id, b.Name, b.BusinessId }).ToListAsync(ct);
        var branchName = tenantBranchIds.ToDictionary(b => b.Id, b => b.Name);
        // A counter whose branch row was not found is left out of the map and shows as "—".
        var counterMap = counters.Where(c => branchName.ContainsKey(c.BranchId))
            .ToDictionary(c => c.Id, c => c.Name);
        var names = await _users.GetDisplayNamesAsync(
            shifts.Select(s => s.OpenedByUserId).Distinct().ToList(), ct);

        // Shifts with no matching invoices get 0 bills and 0 sales rather than being dropped.
        var rows = shifts.Select(s => new ShiftReportRow(
            s.Id, s.Number,
            counterMap.TryGetValue(s.CounterId, out var cn) ? cn : "—",
            names.GetValueOrDefault(s.OpenedByUserId) ?? "—",
            s.OpenedAtUtc, s.ClosedAtUtc, s.Status == ShiftStatus.Open,
            sales.TryGetValue(s.Id, out var agg) ? agg.N : 0,
            sales.TryGetValue(s.Id, out var agg2) ? agg2.Total : 0m,
            s.OpeningFloat,
            s.ClosingBook,
            s.CountedCash,
            s.Difference)).ToList();

        // Shortage adds up negative differences as positive amounts and overage adds up positive
        // ones; differences -5, +3 and -2 give short 7, over 3 and net -4. The branch name comes
        // from the group's first shift.
        var byCounter = shifts.GroupBy(s => s.CounterId)
            .Select(g => new CounterSummaryRow(
                g.Key,
                counterMap.TryGetValue(g.Key, out var cn) ? cn : "—",
                branchName.GetValueOrDefault(g.First().BranchId) ?? "—",
                g.Count(),
                g.Count(x => x.Status == ShiftStatus.Open),
                g.Sum(x => sales.TryGetValue(x.Id, out var a) ? a.N : 0),
                g.Sum(x => sales.TryGetValue(x.Id, out var a) ? a.Total : 0m),
                g.Sum(x => x.Difference is < 0 ? -x.Difference : 0m),
                g.Sum(x => x.Difference is > 0 ? x.Difference : 0m),
                g.Sum(x => x.Difference)))
            .OrderByDescending(r => r.Sales).ToList();

        // Bills and sales totals come from the shift rows, while shortage and overage totals come
        // from the counter summaries.
        return new CounterShiftReport(from, to, byCounter, rows, rows.Count,
            rows.Sum(r => r.Bills), rows.Sum(r => r.Sales),
            byCounter.Sum(r => r.ShortTotal), byCounter.Sum(r => r.OverTotal));
    }
}
