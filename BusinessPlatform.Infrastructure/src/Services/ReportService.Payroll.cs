/*
 * Builds a payroll summary over a month range from non-draft payslips whose payroll run is also
 * non-draft. The first query loads those payslips with their run's period. A second query sums
 * Earning lines per payslip, and a third looks up employee details for the payslips found. The
 * loaded list is then grouped twice: by employee into rows sorted by net pay, and by period into
 * chronological totals.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class ReportService : IReportService
{
  public async Task<PayrollReport> PayrollReportAsync(DateOnly from, DateOnly to, CancellationToken ct)
  {
    // Each year and month becomes one comparable integer, and the day of month is ignored, so
    // whole months are included; for example, March 2024 gives 2024*12+3 = 24291.
    var lo = from.Year * 12 + from.Month;
    var hi = to.Year * 12 + to.Month;
    // Reversed bounds are swapped so the range still matches, but the report still carries the
    // caller's from and to as given.
    if (hi < lo) (lo, hi) = (hi, lo);

    var payslips = await _db.Payslips.AsNoTracking()
        .Join(_db.PayrollRuns.AsNoTracking(), p => p.PayrollRunId, r => r.Id, (p, r) => new { p, r })
            .Where(x => x.p.Status != PayrollStatus.Draft
               && x.r.Status != PayrollStatus.Draft
               && x.r.PeriodYear * 12 + x.r.PeriodMonth >= lo
               && x.r.PeriodYear * 12 + x.r.PeriodMonth <= hi)
        .Select(x => new
        {
          PayslipId = x.p.Id,
          x.p.EmployeeId,
          x.p.Gross,
          x.p.Deduction,
          x.p.Net,
          RunId = x.r.Id,
          x.r.PeriodYear,
          x.r.PeriodMonth,
        })
        .ToListAsync(ct);

    // With nothing to report, the remaining queries are skipped and every total is zero.
    if (payslips.Count == 0)
      return new PayrollReport(from, to, [], [], 0, 0m, 0m, 0m);

    // Earnings comes from lines (type=Earning). Pull only the lines for the payslips we have.
    var earnings = await _db.PayslipLines.AsNoTracking()
        .Where(l => l.Type == SalaryComponentType.Earning
               && _db.Payslips.Any(p => p.Id == l.PayslipId
                   && p.Status != PayrollStatus.Draft
                   && _db.PayrollRuns.Any(r => r.Id == p.PayrollRunId
                       && r.Status != PayrollStatus.Draft
                       && r.PeriodYear * 12 + r.PeriodMonth >= lo
                       && r.PeriodYear * 12 + r.PeriodMonth <= hi)))
        .GroupBy(l => l.PayslipId)
        .Select(g => new { PayslipId = g.Key, Amount = g.Sum(x => x.Amount) })
        .ToListAsync(ct);
    // Payslips with no Earning lines have no entry here, so the lookup below adds 0 for them.
    var earningsByPayslip = earnings.ToDictionary(x => x.PayslipId, x => x.Amount);

    var ids = payslips.Select(p => p.EmployeeId).Distinct().ToList();
    var byId = await _db.EmployeesForDocuments.AsNoTracking()
        .Where(e => ids.Contains(e.Id))
        .Select(e => new { e.Id, e.FullName, e.Code, e.Designation })
        .ToDictionaryAsync(e => e.Id, ct);

    var rows = payslips
        .GroupBy(p => p.EmployeeId)
        .Select(g =>
        {
          // An employee missing from the lookup still gets a row, shown with "—" placeholders.
          byId.TryGetValue(g.Key, out var emp);
          return new PayrollReportRow(
              EmployeeId: g.Key,
              EmployeeName: emp?.FullName ?? "—",
              EmployeeCode: emp?.Code ?? "—",
              Designation: emp?.Designation ?? "—",
              Payslips: g.Count(),
              Earnings: g.Sum(p => earningsByPayslip.GetValueOrDefault(p.PayslipId)),
              Gross: g.Sum(g => g.Gross),
              Deductions: g.Sum(g => g.Deduction),
              Net: g.Sum(g => g.Net));
        })
        .OrderByDescending(r => r.Net)
        .ToList();

    // Employees counts distinct employees, so one employee with two payslips in a month counts
    // once.
    var byPeriod = payslips
        .GroupBy(p => (p.PeriodYear, p.PeriodMonth))
        .OrderBy(g => g.Key.PeriodYear)
        .ThenBy(g => g.Key.PeriodMonth)
        .Select(g => new PayrollReportPeriod(
            Year: g.Key.PeriodYear,
            Month: g.Key.PeriodMonth,
            Employees: g.Select(p => p.EmployeeId).Distinct().Count(),
            Gross: g.Sum(p => p.Gross),
            Deductions: g.Sum(p => p.Deduction),
            Net: g.Sum(p => p.Net)))
        .ToList();

    // The rows partition all payslips by employee, so summing the rows gives the grand totals.
    return new PayrollReport(
        From: from,
        To: to,
        Rows: rows,
        Periods: byPeriod,
        Runs: payslips.Select(p => p.RunId).Distinct().Count(),
        TotalGross: rows.Sum(r => r.Gross),
        TotalDeductions: rows.Sum(r => r.Deductions),
        TotalNet: rows.Sum(r => r.Net));
  }
}
