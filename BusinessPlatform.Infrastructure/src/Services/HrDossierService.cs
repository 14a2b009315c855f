/*
 * Builds a one-year dossier for an employee, either by id or through the employee record linked to
 * the signed-in user. Both entry points hand the employee id and requested year to BuildAsync.
 * BuildAsync loads the employee, fixes the year and period, and queries that year's non-draft
 * payslips. It gathers attendance and leave data from the injected services, then derives
 * year-to-date totals and monthly gross, deductions and net. The class holds no state beyond its
 * injected dependencies.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>One certifiable file per employee — identity, comp, leave and the payslip self-view.</summary>
public sealed class HrDossierService : IHrDossierService
{
    private readonly AppDbContext _db;
    private readonly IEmployeeService _employees;
    private readonly IAttendanceService _attendance;
    private readonly ILeaveService _leave;
    private readonly ICurrentUser _user;

    public HrDossierService(AppDbContext db, IEmployeeService employees, IAttendanceService attendance,
        ILeaveService leave, ICurrentUser user)
    {
        _db = db;
        _employees = employees;
        _attendance = attendance;
        _leave = leave;
        _user = user;
    }

    public Task<Result<EmployeeDossierDto>> GetAsync(Guid employeeId, int? year, CancellationToken ct)
        => BuildAsync(employeeId, year, ct);

    public async Task<Result<EmployeeDossierDto>> MineAsync(int? year, CancellationToken ct)
    {
        var mine = await _employees.FindEmployeeIdForUserAsync(_user.UserId, ct);
        // An unlinked sign-in returns NotFound rather than falling back to any other employee.
        if (mine is null)
            return Error.NotFound("Your sign-in is not linked to an employee record, so there is nothing to certify.");
        return await BuildAsync(mine.Value, year, ct);
    }

    private async Task<Result<EmployeeDossierDto>> BuildAsync(Guid employeeId, int? year, CancellationToken ct)
    {
        var employee = await _employees.GetAsync(employeeId, ct);
        // A failed employee lookup passes its error through unchanged, so no other data is loaded.
        if (employee.IsFailure)
            return employee.Error;

        var now = DateOnly.FromDateTime(DateTime.UtcNow);
        // A null year or one outside 1991–2999 falls back to the current year; for example, 1985
        // becomes this year and 2023 stays 2023.
        var y = year is >= 1991 and <= 2999 ? year.Value : now.Year;
        var from = new DateOnly(y, 1, 1);
        // For the current year the period ends today, so it is year-to-date; for any other year it
        // runs to 31 December.
        var to = y == now.Year ? now : new DateOnly(y, 12, 31);

        // Closed payroll for the year — SQL side, exact decimals.
        var payslips = await _db.Payslips.AsNoTracking()
            .Join(_db.PayrollRuns.AsNoTracking(), p => p.PayrollRunId, r => r.Id, (p, r) => new { p, r })
            .Where(x => x.p.EmployeeId == employeeId
                        && x.p.Status != PayrollStatus.Draft && x.r.Status != PayrollStatus.Draft
                        && x.r.PeriodYear == y)
            .OrderBy(x => x.r.PeriodMonth)
            .Select(x => new DossierPayslipDto(x.r.PeriodYear, x.r.PeriodMonth, x.r.Number, x.r.Status,
                x.r.PaidDate, x.p.Gross, x.p.Deduction, x.p.Net))
            .ToListAsync(ct);

        // These calls take no employee id, so their rows are filtered by employee below; a missing
        // row leaves Attendance or Leave null.
        var summary = await _attendance.SummaryAsync(from, to, ct);
        var balances = await _leave.BalancesAsync(y, ct);
        var leaves = await _leave.ListAsync(y, employeeId, null, ct);

        // Monthly base/benefit: a fixed employee carries it on the record; a daily/hourly one
        // restates the year's payslip average in the dossier.
        var base_ = employee.Value.BaseSalary + Resolve(employee.Value, SalaryComponentType.Earning);
        var benefit = Resolve(employee.Value, SalaryComponentType.Deduction);
        if (employee.Value.PayType != PayType.Monthly)
        {
            // Non-monthly pay averages the year's closed payslips, rounded half away from zero;
            // for example, gross 1200 and 1301 gives 1250.50. With no payslips both figures are 0.
            base_ = payslips.Count == 0 ? 0m : Math.Round(payslips.Average(p => p.Gross), 2, MidpointRounding.AwayFromZero);
            benefit = payslips.Count == 0 ? 0m : Math.Round(payslips.Average(p => p.Deduction), 2, MidpointRounding.AwayFromZero);
        }

        return Result.Success(new EmployeeDossierDto(
            Year: y,
            Employee: employee.Value,
            PeriodFrom: from,
            PeriodTo: to,
            Attendance: summary.Rows.FirstOrDefault(r => r.EmployeeId == employeeId),
            Leave: balances.Rows.FirstOrDefault(r => r.EmployeeId == employeeId),
            LeaveRequests: leaves.ToList(),
            Payslips: payslips,
            YtdGross: payslips.Sum(p => p.Gross),
            YtdDeductions: payslips.Sum(p => p.Deduction),
            YtdNet: payslips.Sum(p => p.Net),
            MonthlyGross: base_,
            MonthlyDeductions: benefit,
            MonthlyNet: base_ - benefit));
    }

    /// <summary>Sum of a component type, fixed or percentage-of-base.</summary>
    private static decimal Resolve(EmployeeDto employee, SalaryComponentType type) =>
        employee.Components.Where(c => c.Type == type)
            .Sum(c => c.IsPercentageOfBase
                ? Math.Round(employee.BaseSalary * c.Amount / 100m, 2)
                : c.Amount);
}
