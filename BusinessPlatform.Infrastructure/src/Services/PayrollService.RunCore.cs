using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PayrollService : IPayrollService
{
    private async Task<Result<PayrollRunDto>> RunCoreAsync(RunPayroll input, CancellationToken ct)
    {
        if (WholeBusinessOnly() is { } denied) return denied;

        if (input.Month is < 1 or > 12) return Error.Validation("Month must be between 1 and 12.");

        // Any run for the period that has left Draft blocks a new one; only a Draft run may be
        // replaced.
        if (await _db.PayrollRuns.AnyAsync(r => r.PeriodYear == input.Year && r.PeriodMonth == input.Month && r.Status != PayrollStatus.Draft, ct))
            return Error.Conflict("A posted payroll run already exists for this period.");

        // A Draft run for the same period is rebuilt from scratch: un-link the adjustments and work entries
        // its payslips picked up, then drop the old draft.
        var stranded = await _db.PayrollRuns.Include(r => r.Payslips).ThenInclude(p => p.Lines)
            .FirstOrDefaultAsync(r => r.PeriodYear == input.Year && r.PeriodMonth == input.Month && r.Status == PayrollStatus.Draft, ct);
        if (stranded is not null)
        {
            var strandedIds = stranded.Payslips.Select(p => p.Id).ToList();
            // Adjustments and work entries must be released before their payslips are removed,
            // otherwise they stay tied to deleted payslips and are never picked up again as
            // pending.
            foreach (var adj in await _db.EmployeePayAdjustments.Where(a => a.PayslipId != null && strandedIds.Contains(a.PayslipId.Value)).ToListAsync(ct))
                adj.PayslipId = null;
            foreach (var we in await _db.WorkEntries.Where(w => w.PayslipId != null && strandedIds.Contains(w.PayslipId.Value)).ToListAsync(ct))
                we.PayslipId = null;
            _db.PayslipLines.RemoveRange(stranded.Payslips.SelectMany(p => p.Lines));
            _db.Payslips.RemoveRange(stranded.Payslips);
            _db.PayrollRuns.Remove(stranded);
            // The old draft is saved away before the new run is built, so the new run's pending
            // adjustments and unpaid work entries include the ones just released.
            await _db.SaveChangesAsync(ct);
        }

        // Active employees, plus those who left during or after this month (paid up to their leaving day).
        var employees = await _db.Employees.Include(e => e.SalaryComponents).AsNoTracking()
            .Where(e => e.IsActive || (e.LeftOn != null && e.LeftOn >= new DateOnly(input.Year, input.Month, 1)))
            .ToListAsync(ct);
        if (employees.Count == 0) return Error.Validation("No active employees to run payroll for.");

        var commissions = await SalesCommissionForPeriodAsync(input.Year, input.Month, ct);
        var pendingAdjustments = await PendingPayAdjustmentsAsync(input.Year, input.Month, ct);

        var run = new PayrollRun
        {
            Number = await _numbering.NextAsync(PayrollService.PayrollRunCode, new DateOnly(input.Year, input.Month, 1), ct),
            PeriodYear = input.Year,
            PeriodMonth = input.Month,
            Status = PayrollStatus.Draft
        };
        var unpaidFulfilled = new List<(EmployeePayAdjustment Adj, Payslip Slip)>();

        var daysInMonth = DateTime.DaysInMonth(input.Year, input.Month);
        var periodStart = new DateOnly(input.Year, input.Month, 1);
        var periodEnd = periodStart.AddDays(daysInMonth - 1);

        // Unpaid days (absent / unpaid leave) per employee and date, as day fractions; a monthly payslip deducts
        // those that fall within the person's own on-staff window.
        var unpaidDays = await UnpaidDaysAsync(employees.Select(e => e.Id).ToList(), periodStart, periodEnd, ct);

        // Attendance of the daily-paid employees for the period → their paid days and the days with no
        // attendance marked.
        var dailyBook = await DailyBookAsync(
            employees.Where(e => e.PayType == PayType.Daily).Select(e => e.Id).ToList(), periodStart, periodEnd, ct);

        // Piece-rate people are paid by their output (rate × Quantity) — pull their not-yet-paid entries up to
        // the period's end (one query, grouped) keyed to the employee.
        var pieceIds = employees.Where(e => e.PayType == PayType.PerPiece).Select(e => e.Id).ToList();
        var entriesByEmployee = pieceIds.Count == 0
            ? new Dictionary<Guid, List<WorkEntry>>()
            : (await _db.WorkEntries.Where(w => w.PayslipId == null && w.Date <= periodEnd && pieceIds.Contains(w.EmployeeId)).ToListAsync(ct))
                .GroupBy(w => w.EmployeeId).ToDictionary(g => g.Key, g => g.ToList());

        // Work entries folded into a payslip, linked to it once the run is saved.
        var entriesById = new List<(WorkEntry Entry, Payslip Slip)>();

        // "Today" in the business's wall clock, not the host's.
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);

        foreach (var emp in employees)
        {
            // Didn't work before joining or after leaving → out of that day's payroll (a fresh joiner's or a
            // leaver's payslip is prorated to their days on staff).
            if (emp.JoinDate is { } j && j > periodEnd) continue;

            // The on-staff window is clipped to the period; a join or leave date inside the month
            // shortens it.
            var firstDay = (emp.JoinDate is { } jd && jd > periodStart) ? jd : periodStart;
            var lastDay = (emp.LeftOn is { } ld && ld < periodEnd) ? ld : periodEnd;
            // A leaver whose last day is before this month's first day gets no payslip.
            if (lastDay < firstDay) continue;
            // Inclusive count: 1st to 10th is 10 days.
            var daysOnStaff = lastDay.DayNumber - firstDay.DayNumber + 1;

            // Only exact full months skip rounding. Example: 3000 salary, 10 of 30 days on staff →
            // 3000 × 10 / 30 = 1000.00.
            decimal ProRated(decimal amount) => daysOnStaff == daysInMonth
                ? amount
                : Math.Round(amount * daysOnStaff / daysInMonth, 2, MidpointRounding.AwayFromZero);

            var slip = new Payslip { EmployeeId = emp.Id, Status = PayrollStatus.Draft };
            decimal basic;
            switch (emp.PayType)
            {
                case PayType.Daily:
                    // Daily pay counts only attended days in the window; "today" is passed so days
                    // still ahead are handled by the book, not charged as missing.
                    var (office, unpaidOff) = dailyBook.Count(emp.Id, firstDay, lastDay, today);
                    basic = Math.Round(office * emp.BaseSalary, 2, MidpointRounding.AwayFromZero);
                    slip.Lines.Add(new PayslipLine
                    {
                        ComponentName = $"{PayrollService.WagesLine} ({PayrollService.Num(office)} days × {PayrollService.Num(emp.BaseSalary)})",
                        Type = SalaryComponentType.Earning,
                        Amount = basic,
                    });
                    // At most ten dates are listed on the zero-amount line, with an ellipsis when
                    // there are more.
                    if (unpaidOff.Count > 0) // say which days
                    {
                        var listed = string.Join(", ", unpaidOff.Take(10).Select(d => d.ToString("d MMM", System.Globalization.CultureInfo.InvariantCulture)));
                        slip.Lines.Add(new PayslipLine
                        {
                            ComponentName = $"Not paid, no attendance marked ({unpaidOff.Count} days: {listed}{(unpaidOff.Count > 10 ? ", ..." : "")})",
                            Type = SalaryComponentType.Earning,
                            Amount = 0m,
                        });
                    }
                    break;
                case PayType.PerPiece:
                    // Piece entries are taken from any date up to period end that is not yet on a
                    // payslip, so earlier unpaid output is paid here too.
                    var pieceEntries = entriesByEmployee.GetValueOrDefault(emp.Id) ?? new List<WorkEntry>();
                    var qty = pieceEntries.Sum(w => w.Quantity);
                    basic = Math.Round(qty * emp.BaseSalary, 2, MidpointRounding.AwayFromZero);
                    slip.Lines.Add(new PayslipLine
                    {
                        ComponentName = $"{PayrollService.PiecesLine} ({PayrollService.Num(qty)} × {PayrollService.Num(emp.BaseSalary)})",
                        Type = SalaryComponentType.Earning,
                        Amount = basic,
                    });
                    // Entries are remembered so they can be marked as paid once the payslip has an
                    // Id.
                    foreach (var entry in pieceEntries) entriesById.Add((entry, slip));
                    break;
                default: // Monthly
                    basic = ProRated(emp.BaseSalary);
                    slip.Lines.Add(new PayslipLine
                    {
                        ComponentName = daysOnStaff == daysInMonth ? PayrollService.BasicLine : $"{PayrollService.BasicLine} ({daysOnStaff}/{daysInMonth} days)",
                        Type = SalaryComponentType.Earning,
                        Amount = basic,
                    });
                    break;
            }
            decimal gross = basic, deduction = 0m;

            foreach (var c in emp.SalaryComponents)
            {
                // Percentage components follow basic, which is already prorated or driven by
                // attendance or output, so they are not prorated again; fixed deductions are never
                // prorated.
                var amount = c.IsPercentageOfBase ? Math.Round(basic * c.Amount / 100m, 2, MidpointRounding.AwayFromZero)
                    : c.Type == SalaryComponentType.Earning ? ProRated(c.Amount) : c.Amount;
                slip.Lines.Add(new PayslipLine { ComponentName = c.Name, Type = c.Type, Amount = amount });
                if (c.Type == SalaryComponentType.Earning) gross += amount; else deduction += amount;
            }

            // A monthly employee loses the daily rate (salary ÷ month days) for each unpaid day within their
            // on-staff window. Daily pay handles it by the day count above.
            var absentDays = emp.PayType == PayType.Monthly && unpaidDays.GetValueOrDefault(emp.Id) is { } byDay
                ? byDay.Where(kv => kv.Key >= firstDay && kv.Key <= lastDay).Sum(kv => kv.Value)
                : 0m;
            if (absentDays > 0)
            {
                // Deduction uses the full monthly salary ÷ month days, not the prorated basic.
                // Example: 3100 salary, 31-day month, 1.5 unpaid days → 3100 × 1.5 / 31 = 150.00.
                var deductAmt = Math.Round(emp.BaseSalary * absentDays / daysInMonth, 2, MidpointRounding.AwayFromZero);
                // The absence deduction is capped at what remains after components, so net pay
                // never goes below zero from it. Example: gross 900, deductions 850, computed 120
                // → only 50 is taken.
                deductAmt = Math.Min(deductAmt, Math.Max(0m, gross - deduction)); // never deduct more than remains
                if (deductAmt > 0)
                {
                    slip.Lines.Add(new PayslipLine { ComponentName = $"Absent / unpaid leave ({absentDays:0.##} days)", Type = SalaryComponentType.Deduction, Amount = deductAmt });
                    deduction += deductAmt;
                }
            }

            // Sales commission for the period, 0 for most employees.
            var commission = commissions.GetValueOrDefault(emp.Id);
            // Amounts under half a cent are treated as no commission and get no line.
            if (commission > 0.005m)
            {
                slip.Lines.Add(new PayslipLine { ComponentName = "Sales commission", Type = SalaryComponentType.Earning, Amount = commission });
                gross += commission;
            }

            // Pending pay adjustments (earnings and deductions), each on its own line.
            foreach (var adj in pendingAdjustments.GetValueOrDefault(emp.Id) ?? new())
            {
                slip.Lines.Add(new PayslipLine { ComponentName = adj.Note is { Length: > 0 } n ? $"{EmployeePayService.KindLabel(adj.Kind)} — {n}" : EmployeePayService.KindLabel(adj.Kind), Type = adj.IsEarning ? SalaryComponentType.Earning : SalaryComponentType.Deduction, Amount = adj.Amount });
                if (adj.IsEarning) gross += adj.Amount; else deduction += adj.Amount;
                // Each adjustment is kept with its payslip so it can be marked as paid after
                // saving.
                unpaidFulfilled.Add((adj, slip));
            }

            slip.Gross = gross;
            slip.Deduction = deduction;
            slip.Net = gross - deduction;
            run.Payslips.Add(slip);
            run.TotalGross += gross;
            run.TotalDeduction += deduction;
            run.TotalNet += slip.Net;
        }

        // Every employee may be skipped by the window checks even though the list was not empty.
        if (run.Payslips.Count == 0) return Error.Validation("No employee was on staff in this month.");

        _db.PayrollRuns.Add(run);
        // The run is saved first so each payslip has its Id; the adjustment and work-entry links
        // below need those Ids.
        await _db.SaveChangesAsync(ct);

        // Link each folded-in adjustment and work entry to the payslip it rode.
        if (unpaidFulfilled.Count > 0 || entriesById.Count > 0)
        {
            foreach (var (ua, slip) in unpaidFulfilled) ua.PayslipId = slip.Id;
            foreach (var (w, slip) in entriesById) w.PayslipId = slip.Id;
            await _db.SaveChangesAsync(ct);
        }

        return await GetAsync(run.Id, ct);
    }
}
