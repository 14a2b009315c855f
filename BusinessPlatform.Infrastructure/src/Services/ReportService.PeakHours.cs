using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
    public async Task<PeakHoursReport> PeakHoursAsync(
        DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // Runs before the query, which reads _branch in its filter.
        await ScopeBranchAsync(ct);

        // Pull the (local-date, creation-hour, row-count, sales-value) buckets
        // server-side; Npgsql translates `CreatedAtUtc.Hour` to
        // `EXTRACT(HOUR FROM ...)`. Netting matches the daily register.
        var buckets = await _db.SalesInvoices.AsNoTracking()
            .Where(i => i.Date >= from && i.Date <= to
                     && i.Status != DocumentStatus.Cancelled
                     && (_branch == null || i.BranchId == _branch))
            .GroupBy(i => new { i.Date, i.CreatedAtUtc.Hour })
            .Select(g => new
            {
                g.Key.Date,
                g.Key.Hour,
                Bills = g.Count(),
                Sales = g.Sum(i => i.GrandTotal - i.ReimbursableTotal - i.ConsignmentTotal),
            })
            .ToListAsync(ct);

        // Timestamps are UTC; convert to the company clock before reading the
        // hour, or a 08:00 local sale lands in the 2 am bucket. Offsets are
        // constant through the range, so day + hour is distinct per cell.
        var tz = await _db.Businesses.AsNoTracking().Where(b => b.Id == _db.CurrentBusinessId)
            .Select(b => b.TimeZoneId).FirstOrDefaultAsync(ct);
        var offset = BusinessClock.ToLocal(DateTimeOffset.UtcNow, tz).Offset;

        // Buckets from different dates that share a weekday and local hour fold into one cell, so
        // bills and sales are summed again here.
        var cells = buckets
            .GroupBy(b =>
            {
                // The bucket's date is already on the company clock, so it gives the weekday; only the
                // UTC hour moves by the offset, wrapping past midnight (with +06:00, hour 20 is 02:00).
                // DayOfWeek casts to 0 for Sunday through 6 for Saturday.
                return ((int)b.Date.DayOfWeek, new TimeOnly(b.Hour, 0).Add(offset).Hour);
            })
            .Select(g => new PeakHourCell(
                g.Key.Item1, g.Key.Item2,
                g.Sum(c => c.Bills), g.Sum(c => c.Sales)))
            .OrderBy(c => c.Weekday).ThenBy(c => c.Hour)
            .ToList();

        // Ties break on the earliest group, so the order matters for
        // reproducible output, not just nicety.
        var busiestDay = cells.Count == 0
            ? (int?)null
            : cells.GroupBy(c => c.Weekday)
                .OrderByDescending(g => g.Sum(c => c.Bills)).ThenByDescending(g => g.Sum(c => c.Sales))
                .First().Key;
        // Peak hour ranks on sales alone, unlike the busiest day, which ranks on bills first.
        var peakHour = cells.Count == 0
            ? (int?)null
            : cells.GroupBy(c => c.Hour)
                .OrderByDescending(g => g.Sum(c => c.Sales))
                .First().Key;

        // With no matching invoices, the totals are zero and both picks are null.
        return new PeakHoursReport(from, to, cells, cells.Sum(c => c.Bills), cells.Sum(c => c.Sales),
            peakHour, busiestDay);
    }
}
