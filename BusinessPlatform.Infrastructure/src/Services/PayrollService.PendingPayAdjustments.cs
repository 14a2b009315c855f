/*
 * Collects pay adjustments that settle with payroll, are not yet on a payslip and are dated up to
 * a month's end, grouped by employee.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Hr;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PayrollService : IPayrollService
{
    private async Task<Dictionary<Guid, List<EmployeePayAdjustment>>> PendingPayAdjustmentsAsync(int year, int month, CancellationToken ct)
    {
        // Month's last day is the first day plus a month minus a day, so a leap-year February ends
        // on the 29th.
        var periodEnd = new DateOnly(year, month, 1).AddMonths(1).AddDays(-1);
        var adjustments = await _db.EmployeePayAdjustments
            .Where(a => a.PayslipId == null && a.Settlement == PayAdjustmentSettlement.WithPayroll && a.Date <= periodEnd)
            .OrderBy(a => a.Date)
            .ThenBy(a => a.Number)
            .ToListAsync(ct);
        // In-memory grouping keeps the date-then-number order within each employee's list.
        return adjustments
            .GroupBy(a => a.EmployeeId)
            .ToDictionary(g => g.Key, g => g.ToList());
    }
}
