/*
 * Lists the signed-in employee's payslips from payroll runs that are not Draft, newest period
 * first, each with its component lines and the employee's details. Three queries run in order: the
 * employee matched on the current user id, then the joined payslip and run rows, then all lines
 * for those payslips in one batch, grouped in memory and attached to each payslip.
 */
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PayrollService : IPayrollService
{
    // ===== Me-side =====
    public async Task<IReadOnlyList<MyPayslipDto>> MyPayslipsAsync(CancellationToken ct)
    {
        // The employee record bridges the Aegis login to the HR identity.
        var emp = await _db.Employees.AsNoTracking()
            .Where(e => e.AegisUserId == _user.UserId)
            .Select(e => new
            {
                e.Id,
                e.FullName,
                e.Code,
                e.Designation,
                e.JoinDate,
            })
            .FirstOrDefaultAsync(ct);
        // A user with no linked employee gets an empty list rather than an error.
        if (emp is null) return [];

        // Draft runs are filtered out, and sorting by year then month puts March 2024 before
        // December 2023.
        var rows = await _db.Payslips.AsNoTracking()
            .Join(
                _db.PayrollRuns.AsNoTracking(),
                p => p.PayrollRunId,
                r => r.Id,
                (p, r) => new { p, r })
            .Where(x => x.p.EmployeeId == emp.Id && x.r.Status != PayrollStatus.Draft)
            .OrderByDescending(x => x.r.PeriodYear).ThenByDescending(x => x.r.PeriodMonth)
            .Select(x => new
            {
                x.p.Id,
                RunId = x.r.Id,
                x.r.Number,
                x.r.PeriodYear,
                x.r.PeriodMonth,
                x.r.Status,
                x.r.PaidDate,
                x.p.Gross,
                x.p.Deduction,
                x.p.Net,
            })
            .ToListAsync(ct);
        if (rows.Count == 0) return [];

        var ids = rows.Select(r => r.Id).ToList();
        // One query fetches the lines for all payslips at once rather than one query per payslip.
        var lines = await _db.PayslipLines.AsNoTracking()
            .Where(l => ids.Contains(l.PayslipId))
            .Select(l => new
            {
                l.PayslipId,
                l.ComponentName,
                l.Type,
                l.Amount,
                l.Id,
            })
            .ToListAsync(ct);
        var byPayslip = lines.GroupBy(l => l.PayslipId).ToDictionary(
            g => g.Key,
            g => (IReadOnlyList<PayslipLineDto>)g.Select(l
                => new PayslipLineDto(l.ComponentName, l.Type, l.Amount, l.Id)).ToList());

        // A payslip with no lines gets an empty list, and the employee fields are repeated on
        // every item.
        return rows.Select(r => new MyPayslipDto(r.Id, r.RunId, r.Number, r.PeriodYear, r.PeriodMonth,
            r.Status, r.PaidDate, r.Gross, r.Deduction, r.Net,
            byPayslip.TryGetValue(r.Id, out var payslipLines) ? payslipLines : [],
            emp.FullName, emp.Code, emp.Designation, emp.JoinDate)).ToList();
    }
}
