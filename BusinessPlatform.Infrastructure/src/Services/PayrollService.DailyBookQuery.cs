/*
 * Collects payroll inputs for the given employees over an inclusive date range: recorded
 * attendance status per employee and day, the weekly off days, and each day covered by approved
 * leave that is not unpaid.
 */
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PayrollService : IPayrollService
{
    private async Task<DailyBook> DailyBookAsync(
        List<Guid> ids, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        var book = new DailyBook();
        // No ids means an empty book and no queries.
        if (ids.Count == 0) return book;

        var rows = await _db.Attendances.AsNoTracking()
            .Where(a => ids.Contains(a.EmployeeId) && a.Date >= from && a.Date <= to)
            .Select(a => new { a.EmployeeId, a.Date, a.Status })
            .ToListAsync(ct);

        foreach (var row in rows)
            book.Rows[(row.EmployeeId, row.Date)] = row.Status;

        book.Offs = (await BusinessCalendar.WeeklyOffAsync(_db, ct)).ToHashSet();

        var leaves = await _db.LeaveRequests.AsNoTracking()
            .Where(l => ids.Contains(l.EmployeeId) && l.Status == LeaveStatus.Approved
                     && l.Type != LeaveType.Unpaid
                     && l.FromDate <= to && l.ToDate >= from)
            .Select(l => new { l.EmployeeId, l.FromDate, l.ToDate })
            .ToListAsync(ct);

        foreach (var lr in leaves)
        {
            var end = lr.ToDate < to ? lr.ToDate : to;
            // Clamps each leave to the range, so that example adds only the 1st to the 3rd.
            for (var d = lr.FromDate > from ? lr.FromDate : from; d <= end; d = d.AddDays(1))
                book.PaidLeave.Add((lr.EmployeeId, d));
        }
        return book;
    }
}
