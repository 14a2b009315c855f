using System.Text.RegularExpressions;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PayrollService : IPayrollService
{
    // Attendance as a daily grid: the status per employee and day, the paid leave days and the
    // week-offs, so a day's count needs no separate query.
    private sealed class DailyBook
    {
        public Dictionary<(Guid Employee, DateOnly Date), AttendanceStatus> Rows { get; } = [];
        public HashSet<(Guid Employee, DateOnly Date)> PaidLeave { get; } = [];
        public HashSet<DayOfWeek> Offs { get; set; } = [];

        /// <summary>Days worked = 1 per present day, 0.5 per half day, and 1 per paid leave day
        /// that isn't a week-off. Days marked absent or unpaid leave count 0. Alongside the total
        /// it returns the ABSENT dates themselves: unmarked days up to today that aren't
        /// week-offs.</summary>
        public (decimal Days, List<DateOnly> Absent) Count(Guid id, DateOnly first, DateOnly last, DateOnly today)
        {
            decimal days = 0;
            var absent = new List<DateOnly>();
            for (var d = first; d <= last; d = d.AddDays(1))
            {
                var marked = Rows.TryGetValue((id, d), out var status);
                // Example: 20 present, 3 half days and 2 paid leave weekdays give 20 + 1.5 + 2 =
                // 23.5 days.
                if (marked && status == AttendanceStatus.Present) { days += 1; continue; }
                if (marked && status == AttendanceStatus.HalfDay) { days += 0.5m; continue; }
                // Absent and unpaid-leave marks count zero and are never listed as absences, so
                // explicit marks outrank paid leave held for the same day.
                if (marked && status is AttendanceStatus.Absent or AttendanceStatus.Leave) continue;
                // Paid leave on a week-off adds nothing; such a day falls through and, when
                // unmarked, stays out of the absence list because it is a week-off.
                if (PaidLeave.Contains((id, d)) && !Offs.Contains(d.DayOfWeek)) { days += 1; continue; }
                // Future unmarked days are left out, so a month still in progress only lists
                // absences up to today.
                if (!marked && !Offs.Contains(d.DayOfWeek) && d <= today) absent.Add(d);
            }
            return (days, absent);
        }
    }

    private sealed record PayslipEmployee(string FullName, string Code, string Designation, DateOnly? JoinDate);

    /// <summary>Find the account by code among the tracked entities, then in the store; when
    /// neither has it, add it as an active system account.</summary>
    private async Task<Guid> ResolveOrCreateAccountAsync(string code, string name,
        AccountType type, NormalBalance normal, CancellationToken ct)
    {
        // The tracked set is checked first so an account added earlier in this unit of work, and
        // not yet saved, is reused instead of added twice.
        var local = _db.Accounts.Local.FirstOrDefault(a => a.Code == code);
        if (local is not null) return local.Id;
        var existing = await _db.Accounts.Where(a => a.Code == code).Select(a => (Guid?)a.Id).FirstOrDefaultAsync(ct);
        if (existing is { } id) return id;
        var created = new Account { Code = code, Name = name, Type = type, NormalBalance = normal, IsSystem = true, IsActive = true };
        _db.Accounts.Add(created);
        // The Id is returned before saving, so callers rely on it being set when the entity is
        // created.
        return created.Id;
    }

    /// <summary>Employee details per payslip — looked up (unscoped within the current business)
    /// rather than stored, so a slip always shows the employee's CURRENT
    /// Code/Designation/JoinDate.</summary>
    private async Task<Dictionary<Guid, PayslipEmployee>> EmployeeNamesAsync(PayrollRun run, CancellationToken ct)
    {
        var ids = run.Payslips.Select(p => p.EmployeeId).Distinct().ToList();
        // Query filters are bypassed, so the business check in the Where is the only scoping.
        return await _db.Employees.AsNoTracking().IgnoreQueryFilters()
            .Where(e => e.BusinessId == _db.CurrentBusinessId && ids.Contains(e.Id))
            .ToDictionaryAsync(e => e.Id, e => new PayslipEmployee(e.FullName, e.Code, e.Designation, e.JoinDate), ct);
    }

    private static PayrollRunDto ToDto(PayrollRun run, IReadOnlyDictionary<Guid, PayslipEmployee> people) => new(
        run.Id, run.Number, run.PeriodYear, run.PeriodMonth, run.Status, run.TotalGross,
        run.TotalDeduction, run.TotalNet, run.PaidDate,
        run.Payslips.Select(p =>
        {
            // A payslip whose employee isn't found still maps, with an empty name and null
            // details.
            people.TryGetValue(p.EmployeeId, out var person);
            // Lines are ordered by type so slips list them in a stable order.
            return new PayslipDto(p.Id, p.EmployeeId, person?.FullName ?? "", p.Gross, p.Deduction, p.Net,
                p.Lines.OrderBy(l => l.Type).Select(l => new PayslipLineDto(l.ComponentName, l.Type, l.Amount, l.Id)).ToList(),
                person?.Code, person?.Designation, person?.JoinDate);
        }).ToList());

    /// <summary>The auto-generated basic-pay line's wording: "Basic" or "Basic (20/31 days)",
    /// the wages formula "Wages (23.5 days × 840)", or the piece formula "Pieces (120 × 15)".</summary>
    private static readonly Regex BasicLinePattern = new(
        @"^(?:Basic(?: \(\d+/\d+ days\))?|Wages \([0-9.]+ days × [0-9.]+\)|Pieces \([0-9.]+ × [0-9.]+\))$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
