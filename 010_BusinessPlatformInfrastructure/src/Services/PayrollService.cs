using System.Globalization;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Hr;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Runs a payroll period end to end. The whole run builds in DRAFT while payslips and lines can
/// still be adjusted; Post bills each payslip at its gross; Pay writes the single disbursement
/// journal against a Salary Payable account.
///
/// Draft state lives in the database, not a cache: payroll draft bonuses and deductions are meant
/// to persist for years so they can be reviewed and applied at year end, and a cache would also
/// make one concurrent draft work-in-progress per tenant. Joins to Users/Employees apply
/// the tenant query filter explicitly because those entities are not themselves tenant scoped.
///
/// Calculation rules (confirmed with the owner):
///  - every active employee is paid for a payroll period, salaried or commission/task (decision 14)
///  - a salaried employee owes units in a given day only if an attendance row exists for them that day
///  - salaried amount per month = round(CurrentSalary * scheduled_units_in_period
///    / structured_scheduled_units_for_the_month, 2), split per component by the components'
///    weight ratio so the whole breakdown adds back to the component row (§7.2, decision 15)
///  - un-attended assigned days then deduct the employee's ScheduleDeviationDeductionMode amount —
///    the defaulted employee override, else the catalog policy's — only for days on or after the
///    employee's JoinedDate; Hours pays the unit rate, Days pays the structured day rate
///  - commission/task employees are paid recorded production. "Quantity per day" means the task
///    count recorded for that employee on each work day — matching how the commission
///    report measures the same activity (§9.1 fix A in the HR MVP plan);
///    never additional-quantity arithmetic
///  - ordinary absences are unpaid but do NOT displace commission/task pieces already recorded that
///    day (§9.5): DayStatus tells the two apart, and list officers are banned from recording work
///    on a day the schedule marks absent outright — kept as defence in depth, since commission
///    earnings are still paid on weighted quantity rather than scheduled presence
/// </summary>
public sealed partial class PayrollService : IPayrollService
{
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly IJournalService _journal;
    private readonly ICurrentUser _user;
    private readonly IBranchAccess _branch;
    private const string PayrollRunCode = "PYR";
    private const string BasicLine = "Basic";
    internal const string WagesLine = "Wages";
    internal const string PiecesLine = "Pieces";
    private const string RaceMessage =
        "Someone else changed this payroll run while you were editing it, so nothing was saved. Reopen the run and add it again.";
    private const string KeptMemo = "Payroll deductions kept";
    private const string PaidOnMemo = "Payroll deductions paid";

    public PayrollService(AppDbContext db, INumberingService numbering, IJournalService journal, ICurrentUser user, IBranchAccess branch)
    {
        _branch = branch;
        _db = db;
        _numbering = numbering;
        _journal = journal;
        _user = user;
    }

    // ---- payroll is a whole-business function (decision 7) ------------------------------------
    // Only the holding-level owner scope opens or runs a payroll. A branch head must not see the
    // rows, so each payroll entry point states its own rule here.
    private Error? WholeBusinessOnly() =>
        _db.HrBranchScope is not null
            ? Error.Forbidden("Payroll covers every branch, so only the owner can open or run it.")
            : null;

    public async Task<IReadOnlyList<PayrollRunListItem>> ListAsync(CancellationToken ct)
    {
        if (WholeBusinessOnly() is not null) return [];
        // Joined linemen aren't tenant-filtered, so fetch this tenant's employee ids first.
        var ids = await _db.Employees.Select(e => e.Id).ToListAsync(ct);
        var items = await _db.PayrollRuns.AsNoTracking().OrderByDescending(r => r.Year).ThenByDescending(r => r.Month).ToListAsync(ct);
        // Only payslips of this tenant's employees are counted. A run with no matching payslips
        // gets 0 from GetValueOrDefault.
        var listed = await _db.Payslips.AsNoTracking().Where(p => items.Select(r => r.Id).Contains(p.PayrollRunId) && ids.Contains(p.EmployeeId)).GroupBy(p => p.PayrollRunId).Select(g => new { g.Key, N = g.Count() }).ToDictionaryAsync(x => x.Key, x => x.N, ct);
        return items.Select(r => new PayrollRunListItem(r.Id, r.Number, r.Year, r.Month, r.Status.ToString(), r.TotalGross, r.TotalDeduction, r.TotalNet, r.PaidDate, listed.GetValueOrDefault(r.Id))).ToList();
    }

    public async Task<Result<PayrollRunDto>> GetAsync(Guid id, CancellationToken ct)
    {
        if (WholeBusinessOnly() is { } scopeError) return scopeError;
        var run = await _db.PayrollRuns.AsNoTracking().Include(r => r.Payslips).ThenInclude(p => p.Lines).FirstOrDefaultAsync(r => r.Id == id, ct);
        return run is null ? Error.NotFound("Payroll run not found.")
            : Result.Success(ToDto(run, await EmployeeNamesAsync(run, ct)));
    }

    public Task<Result<PayrollRunDto>> RunAsync(RunPayroll input, CancellationToken ct) =>
        _db.InTransactionAsync(token => RunCoreAsync(input, token), ct);

    private async Task<Result<PayrollRunDto>> RunCoreAsync(RunPayroll input, CancellationToken ct)
    {
        if (WholeBusinessOnly() is { } scopeError) return scopeError;
        if (input.Month is < 1 or > 12) return Error.Validation("Month must be between 1 and 12.");

        var existing = await _db.PayrollRuns.FirstOrDefaultAsync(r => r.Year == input.Year && r.Month == input.Month, ct);
        if (existing is not null)
        {
            // Draft runs are throwaway on every path — recalculating a posted run would rewrite
            // history, so those stay a hard 409 whichever button was pressed.
            if (existing.Status != PayrollStatus.Draft)
                return Error.Conflict(
                    $"A posted or paid payroll run already exists for {input.Month:00}/{input.Year}.");
            // A recalculation discards any bonus lines added to the old draft, and salaried lines are
            // rebuilt from the first to the last day posted this month. Require a deliberate
            // confirmation rather than doing so silently.
            if (!input.Recalculate)
                return Error.Validation(
                    $"A draft payroll run already exists for {input.Month:00}/{input.Year}. Open it to add bonuses, or recalculate — which rebuilds the month's salaried lines from current data and discards any bonus lines already added to that draft.");
            if (input.PostImmediately)
                return Error.Validation(
                    $"Recalculate and post can't be combined: recalculating discards the draft's bonus lines before they post. Recalculate this run first, enter bonuses into the fresh draft, then post it.");
            // The old draft is removed and saved before the new one is built. Because this runs
            // inside the transaction, a later failure restores the draft.
            _db.PayrollRuns.Remove(existing);
            await _db.SaveChangesAsync(ct);
        }
        var structuredCalendar = await _db.PayrollReportSettings.AsNoTracking()
            .Where(setting => setting.Key == PayrollReportSettings.StructuredSectionsKey)
            .Select(setting => setting.Value)
            .FirstOrDefaultAsync(ct) == "true";
        var unitRates = structuredCalendar ? await _db.PayrollUnitRates.AsNoTracking().ToDictionaryAsync(r => r.Year, r => r.RatePerUnit, ct) : null;
        if (structuredCalendar)
        {
            var missing = await _db.PayrollDayTypes
                .Where(day => day.CalendarDate.Year == input.Year && day.CalendarDate.Month == input.Month)
                .Where(day => day.Status != PayrollDayTypeStatus.Draft)
                .Where(day => !unitRates!.ContainsKey(day.CalendarDate.Year))
                .OrderBy(day => day.CalendarDate)
                .Select(day => (int?)day.Day)
                .FirstOrDefaultAsync(ct);
            if (missing is not null)
                return Error.Validation($"Set the annual unit value for {input.Year} before running payroll.");
        }

        // PayrollDayType is a global calendar, not a tenant-filtered entity.
        var dayTypesQuery = _db.PayrollDayTypes.Where(day => day.CalendarDate.Year == input.Year && day.CalendarDate.Month == input.Month && day.Status != PayrollDayTypeStatus.Draft);
        var dayTypes = await dayTypesQuery.ToDictionaryAsync(day => day.CalendarDate, ct);
        var incompleteDays = dayTypes
            .Where(day => day.Value.TransactionType != (int)PayrollDayPayType.UnpaidHoliday && day.Value.TargetUnits <= 0)
            .Select(day => day.Key.Day)
            .ToArray();
        if (incompleteDays.Length > 0)
            return Error.Validation($"Set the target for {string.Join(", ", incompleteDays)} {input.Year}-{input.Month:D2} in Schedule & plan before running payroll.");
        if (dayTypes.Count > 0)
        {
            var from = dayTypes.Keys.Min();
            var to = dayTypes.Keys.Max();
            // The audit trusts this cache, so a same-month day-type correction must force
            // a recalculation instead of blindly reusing the pre-correction payroll row.
            if (existing is not null && await _db.PayrollRefreshTriggers.AnyAsync(r => r.TriggeredAt > existing.CalculatedAt && r.FromDate <= to && r.ToDate >= from, ct))
                return Error.Conflict($"Calendar targets changed after {input.Month:00}/{input.Year} was calculated. Return to the calendar and recalculate the month before running payroll.");
        }
        // Membership targets and due dates are payroll inputs too. Costs are structured inputs;
        // a flat Membership deposit is revenue and deliberately has no cost target.
        var membershipRules = structuredCalendar ? await _db.MembershipPlans.AsNoTracking().Where(p => p.Status == (int)MembershipStatus.Active && p.ActivationCost != null && p.PayrollMemberTarget != null && p.PayrollMode != (int)PayrollMode.Flat).ToListAsync(ct) : [];
        if (membershipRules.Count > 0)
        {
            var preview = await PreviewAsync(input.Year, input.Month, ct);
            var unavailable = preview.Payslips.Where(p => p.DailyBreakdown.Any(d => d.PayrollMode == PayrollMode.RequiresProse)).Select(p => p.EmployeeName).Distinct().OrderBy(x => x).ToArray();
            if (unavailable.Length > 0)
                return Error.Validation($"Set each worker's payroll mode by day before calculating: {string.Join(", ", unavailable)}.");
            var memberships = await _db.Memberships.AsNoTracking()
                .Where(m => m.Status != (int)MembershipStatus.Cancelled)
                .Where(m => (m.ActivationDate != null && m.ActivationDate.Value.Year == input.Year && m.ActivationDate.Value.Month == input.Month) || (m.DueDate != null && m.DueDate.Value.Year == input.Year && m.DueDate.Value.Month == input.Month))
                .Select(m => new { m.Id, m.PlanId, m.Status, m.ActivationDate, m.DueDate }).ToListAsync(ct);
            var activations = (await GetMembershipActivationsAsync(input.Year, input.Month, scope: null, ct)).ToDictionary(a => a.MembershipId);
            foreach (var rule in membershipRules)
            {
                var due = memberships.Where(m => m.PlanId == rule.Id && (m.ActivationDate.HasValue || (m.Status is (int)MembershipStatus.PendingFunding or (int)MembershipStatus.Overdue && m.DueDate.HasValue))).ToArray();
                var activated = due.Where(m => activations.ContainsKey(m.Id)).ToArray();
                // The count must match the plan's member target exactly; having either fewer or
                // more blocks the run.
                if (activated.Length != rule.PayrollMemberTarget)
                    return Error.Validation($"{rule.Name} must record exactly {rule.PayrollMemberTarget} members before calculating transition pay ({activated.Length} recorded).");
            }
        }

        // When no non-draft day types exist, Max over the nullable column yields null.
        var route = new PayrollCalendarRoute(structuredCalendar ? PayrollCalendarRoute.StructuredVersion : "v1", new PayrollMonthStamp(input.Year, input.Month, dayTypesQuery.Max(day => (DateTimeOffset?)day.UpdatedAt)));
        return await PayrollProjection.BuildAndPersistAsync(_db, _numbering, _journal, input.Year, input.Month, input.PostImmediately, null, ct, route);
    }

    private static string Num(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Day-by-day bulk load for the payroll rules. A month query repeated for every payslip filtered
    /// by UTC timestamps, so user-entered local wall-clock moments landed in the wrong day for any
    /// tenant outside UTC (decision 14). Every caller here is a payroll processor to whom "worked
    /// 4:30 PM on 15/07" means what the clock said there, so ranges are resolved in local time.
    /// Whole-day unique indexes are unaffected; ordering goes through (date, time), never a UTC instant.
    /// </summary>
    private async Task<DailyBook> DailyBookAsync(List<Guid> ids, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var book = new DailyBook();
        // Each day of the range costs three queries, so a 31-day month makes 93 round trips.
        for (var d = from; d <= to; d = d.AddDays(1))
        {
            var day = d.ToDateTime(TimeOnly.MinValue);
            // Manual user-entered WorkDate is local wall-clock (never UTC). Null days stay
            // unpostable; WorkDateLocal is the same value as WorkDate on properly stored rows.
            var templates = await _db.EmployeeSchedules.AsNoTracking().Where(s => day >= s.EffectiveFrom && day <= s.EffectiveTo && ids.Contains(s.EmployeeId) && s.Status == EmployeeScheduleStatus.Accepted && s.Signature != null).ToListAsync(ct);
            // A template applies on every day when Days24x7 is set; otherwise it applies only on
            // its DefaultWeekday. DayOfWeek counts Sunday as 0.
            templates = [.. templates.Where(t => t.Days24x7 || (int)d.DayOfWeek == t.DefaultWeekday)];
            var overrides = await _db.EmployeeScheduleDayOverrides.AsNoTracking().Where(o => o.Date == d && o.Status == EmployeeScheduleOverrideStatus.Accepted && o.SignatureId != null).ToDictionaryAsync(o => o.EmployeeId, ct);
            book.Templates[d] = new Dictionary<Guid, EmployeeSchedule>();
            book.Overrides[d] = new Dictionary<Guid, EmployeeScheduleDayOverride>();
            // Templates are dropped for anyone with an accepted override that day, so each
            // employee sits in at most one of the two maps.
            foreach (var template in templates) if (!overrides.ContainsKey(template.EmployeeId)) book.Templates[d][template.EmployeeId] = template;
            foreach (var row in overrides.Where(x => ids.Contains(x.Key))) book.Overrides[d][row.Key] = row.Value;
            // A day override takes precedence over the weekday template. An employee counts as
            // scheduled only if their override is a WorkDay, or if they have no override and an
            // accepted template for this weekday.
            book.ScheduledDays[d] = ids.Count(id => (book.Overrides[d].TryGetValue(id, out var o) && o.DayType == EmployeeScheduleDayType.WorkDay) || (!book.Overrides[d].ContainsKey(id) && book.Templates[d].TryGetValue(id, out var t) && t.Status == EmployeeScheduleStatus.Accepted && t.DefaultWeekday == (int)d.DayOfWeek));
            book.Attendance[d] = await _db.Attendances.AsNoTracking().Where(a => ids.Contains(a.EmployeeId) && a.WorkDateLocal == d).Select(a => a.EmployeeId).ToHashSetAsync(ct);
        }
        // Monthly absences must be complete even for billing months created before the separate row
        // type existed. Derive them from real attendance and the relevant accepted daily plan; never
        // invent absence for ordinary non-working days.
        foreach (var day in book.ScheduledDays)
        {
            var nextWeek = day.Key.DayOfWeek == DayOfWeek.Saturday ? day.Key.AddDays(2) : day.Key.AddDays(1);
            var nextMonth = new DateOnly(day.Key.Year, day.Key.Month, 1).AddMonths(1);
            var until = nextWeek < nextMonth ? nextWeek : nextMonth;
            // The window runs from the day after a scheduled day up to the next working start:
            // Monday after a Saturday, otherwise the next day, and never past the month end. For
            // example, Saturday the 6th checks only Sunday the 7th.
            for (var d = day.Key.AddDays(1); d < until && d <= until.AddDays(-1); d = d.AddDays(1))
            if (day.Value > 0 && (!book.ScheduledDays.TryGetValue(d, out var next) || next == 0) && !(book.Templates.TryGetValue(d, out var templates) && templates.TryGetValue(ids[0], out var template) && template.Days24x7 is false && (int)d.DayOfWeek != template.DefaultWeekday))
                foreach (var id in ids.Where(id =>
                    (book.Overrides[day.Key].TryGetValue(id, out var o) ? o.DayType == EmployeeScheduleDayType.WorkDay :
                        book.Templates[day.Key].TryGetValue(id, out var t) && t.DefaultWeekday == (int)day.Key.DayOfWeek) &&
                    book.Attendance[day.Key].Contains(id) && book.ScheduledDays.GetValueOrDefault(d) == 0 == !book.Attendance[d].Contains(id)))
                    if (book.Attendance[d].Contains(id)) book.Overrides[d][id] = new EmployeeScheduleDayOverride { Date = d, DayType = EmployeeScheduleDayType.WorkDay };
                    else book.Absences[d] = book.Absences.GetValueOrDefault(d, 0) + 1;
        }
        return book;
    }

    // Unpaid dates only matter while a presence contract still owns the month. Pre-fetch the
    // batch once (per-day queries would multiply DB round trips across the month). The result
    // stays available to preview, run, and export, but the table is intentionally not persisted
    // by them (§6.11).
    private async Task<Dictionary<Guid, Dictionary<DateOnly, decimal>>> UnpaidDaysAsync(List<Guid> ids, DateOnly from, DateOnly to, CancellationToken ct)
    {
        var days = await _db.PayrollUnpaidDays.AsNoTracking()
            .Where(r => ids.Contains(r.EmployeeId) && r.Date >= from && r.Date <= to && r.Scope == PaidCalendarDay.PresenceScope)
            .ToListAsync(ct);
        return days.GroupBy(r => r.EmployeeId).ToDictionary(
            g => g.Key,
            g => g.ToDictionary(r => r.Date, r => r.DayFraction));
    }

    private async Task<Dictionary<Guid, List<EmployeePayAdjustment>>> PendingPayAdjustmentsAsync(int year, int month, CancellationToken ct)
    {
        var rows = await _db.EmployeePayAdjustments.Where(r => r.Status == PayAdjustmentStatus.Pending
            && r.EffectiveDate.Year == year && r.EffectiveDate.Month == month && r.Employee.DeletedAt == null).ToListAsync(ct);
        return rows.GroupBy(r => r.EmployeeId).ToDictionary(g => g.Key, g => g.ToList());
    }

    internal static bool IsBasicLine(string name) => BasicLinePattern.IsMatch(name);

    public async Task<Result<PayrollRunDto>> AddLineAsync(Guid runId, Guid payslipId, AddPayslipLine input, CancellationToken ct)
    {
        if (WholeBusinessOnly() is { } scopeError) return scopeError;
        if (string.IsNullOrWhiteSpace(input.Component)) return Error.Validation("Component is required.");
        if (input.Amount <= 0) return Error.Validation("Amount must be positive.");

        // Only earnings are accepted, because a deduction would need its own ledger line.
        if (input.Type != SalaryComponentType.Earning) return Error.Validation("Only earnings can be added after the run is posted; a deduction needs a journal line and isn't supported here.");
        var draftLoad = await LoadDraftAsync(runId, ct);
        if (draftLoad.IsFailure) return draftLoad.Error!;
        var run = draftLoad.Value!;
        var payslip = run.Payslips.FirstOrDefault(p => p.Id == payslipId);
        if (payslip is null) return Error.NotFound("Payslip not found on this run.");

        payslip.Lines.Add(new PayslipLine { Type = input.Type, ComponentType = input.ComponentType, FormulaTag = input.FormulaTag, ComponentName = input.Component.Trim(), Amount = input.Amount, Notes = input.Notes?.Trim() });
        // Totals are rebuilt from every line after each change, so the run and payslip sums always
        // match their lines.
        Retotal(run);

        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db, RaceMessage, ct);
        return saved.IsFailure ? (Error)saved.Error! : await GetAsync(runId, ct);
    }

    public async Task<Result<PayrollRunDto>> RemoveLineAsync(Guid runId, Guid payslipId, Guid lineId, CancellationToken ct)
    {
        if (WholeBusinessOnly() is { } scopeError) return scopeError;
        var draft = await LoadDraftAsync(runId, ct);
        if (draft.IsFailure) return draft.Error!;
        var run = draft.Value!;
        var payslip = run.Payslips.FirstOrDefault(p => p.Id == payslipId);
        if (payslip is null) return Error.NotFound("Payslip not found on this run.");
        var line = payslip.Lines.FirstOrDefault(l => l.Id == lineId);
        if (line is null) return Error.NotFound("Line not found on this payslip.");
        // The basic pay line is regenerated from the current salary on every recalculation, so
        // removing it here would be undone the next time someone opens this draft and recalculates.
        if (IsBasicLine(line.ComponentName))
            return Error.Validation("Basic pay can't be removed. Change the employee's salary and run payroll again.");

        payslip.Lines.Remove(line);
        // The line is removed from the collection and also marked deleted, so EF deletes the row
        // and does not just orphan it.
        _db.PayslipLines.Remove(line);
        Retotal(run);
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db, RaceMessage, ct);
        return saved.IsFailure ? (Error)saved.Error! : await GetAsync(runId, ct);
    }

    public async Task<IReadOnlyList<MyPayslipDto>> MyPayslipsAsync(CancellationToken ct)
    {
        var ids = await _db.Employees.AsNoTracking().Where(e => e.UserId == _user.Id).Select(e => e.Id).ToListAsync(ct);
        var slips = await _db.Payslips.AsNoTracking().Where(p => ids.Contains(p.EmployeeId) && p.Status == PayrollStatus.Paid).Include(p => p.Lines).OrderByDescending(p => p.Id).ToListAsync(ct);
        return slips.Select(ToSlip).ToList();
    }

    private async Task<Result<PayrollRun>> LoadDraftAsync(Guid runId, CancellationToken ct)
    {
        var run = await _db.PayrollRuns.Include(r => r.Payslips).ThenInclude(p => p.Lines).FirstOrDefaultAsync(r => r.Id == runId, ct);
        if (run is null) return Error.NotFound("Payroll run not found.");
        if (run.Status != PayrollStatus.Draft) return Error.Conflict("This run has already been posted. Bonuses can only be added while it is a draft.");
        return run;
    }

    internal static void Retotal(PayrollRun run)
    {
        // Deduction and earning lines are summed separately, and net is gross minus deductions.
        // For example, 1,000 earned less 150 deducted gives 850 net.
        run.TotalGross = run.TotalDeduction = run.TotalNet = 0;
        foreach (var slip in run.Payslips)
        {
            slip.Gross = slip.Lines.Where(l => l.Type == SalaryComponentType.Earning).Sum(l => l.Amount);
            slip.Deduction = slip.Lines.Where(l => l.Type == SalaryComponentType.Deduction).Sum(l => l.Amount);
            slip.Net = slip.Gross - slip.Deduction;
            run.TotalGross += slip.Gross; run.TotalDeduction += slip.Deduction; run.TotalNet += slip.Net;
        }
    }

    public Task<Result<PayrollRunDto>> PostAsync(Guid id, CancellationToken ct) =>
        _db.InTransactionAsync(async token => { await _db.LockDocumentAsync("payroll-run", id, token); return await PostCoreAsync(id, token); }, ct);

    private async Task<Result<PayrollRunDto>> PostCoreAsync(Guid id, CancellationToken ct)
    {
        if (WholeBusinessOnly() is { } scopeError) return scopeError;
        var run = await _db.PayrollRuns.Include(r => r.Payslips).ThenInclude(p => p.Lines).FirstOrDefaultAsync(r => r.Id == id, ct);
        if (run is null) return Error.NotFound("Payroll run not found.");
        if (run.Status != PayrollStatus.Draft) return Error.Conflict("Only a draft run can be posted.");

        var payrollExpense = await ResolveOrCreateAccountAsync(LedgerCodes.PayrollExpense, LedgerCodes.Names[LedgerCodes.PayrollExpense], AccountType.Expense, NormalBalance.Debit, ct);
        var bonusExpense = await ResolveOrCreateAccountAsync(LedgerCodes.BonusExpense, LedgerCodes.Names[LedgerCodes.BonusExpense], AccountType.Expense, NormalBalance.Debit, ct);
        var payableSubs = await ResolveOrCreateAccountAsync(LedgerCodes.PayrollPayableSubs, LedgerCodes.Names[LedgerCodes.PayrollPayableSubs], AccountType.Liability, NormalBalance.Credit, ct);
        var delivery = await ResolveOrCreateAccountAsync(LedgerCodes.DeliveryPayable, LedgerCodes.Names[LedgerCodes.DeliveryPayable], AccountType.Liability, NormalBalance.Credit, ct);
        var prepayment = await ResolveOrCreateAccountAsync(LedgerCodes.PayrollPrepayment, LedgerCodes.Names[LedgerCodes.PayrollPrepayment], AccountType.Asset, NormalBalance.Debit, ct);
        var beyondContract = await ResolveOrCreateAccountAsync(LedgerCodes.PayrollBeyondContract, LedgerCodes.Names[LedgerCodes.PayrollBeyondContract], AccountType.Expense, NormalBalance.Debit, ct);
        var advances = await ResolveOrCreateAccountAsync(LedgerCodes.EmployeeAdvances, LedgerCodes.Names[LedgerCodes.EmployeeAdvances], AccountType.Asset, NormalBalance.Debit, ct);
        var overpayments = await ResolveOrCreateAccountAsync(LedgerCodes.PayrollOverpayments, LedgerCodes.Names[LedgerCodes.PayrollOverpayments], AccountType.Expense, NormalBalance.Debit, ct);

        var from = new DateOnly(run.Year, run.Month, 1);
        var to = new DateOnly(run.Year, run.Month, DateTime.DaysInMonth(run.Year, run.Month));
        var applications = (await ApplyAccuralsToPreviewAsync(await _db.Employees.AsNoTracking().Where(e => e.IsActive).Select(e => e.Id).ToHashSetAsync(ct), from, to, ct)).Preview;
        // HR/POS used to write payroll accrual rows. They no longer do (§16); only payroll itself
        // reconciles old period rows into a specifically assigned carried-work month.
        var repair = await RepairLegacyAccrualsAsync(ct);
        if (repair.IsFailure) return repair.Error!;
        // One journal per payslip. The balancing credit goes to the delivery-payable account when
        // the employee's riders are paid out of a shared cash pool (decision 12); a per-employee
        // account simply gets no entry.
        var counter = 0;
        // The memo is year-month-sequence, such as 2025-03-07, numbered in payslip order across
        // the whole run. It is saved before any journal posts.
        foreach (var line in applications.Payslips.SelectMany(p => p.Lines.Where(l => l.AccrualApplication is not null)))
            line.AccrualApplication!.Memo = $"{run.Year}-{run.Month:00}-{++counter:00}";
        await _db.SaveChangesAsync(ct);
        foreach (var slip in run.Payslips)
        {
          // Slips that already carry a PostingId skip the journal but are still marked Posted, so
          // a rerun after a partial failure does not post a slip twice.
          if (slip.PostingId is null)
          {
            var applied = applications.Payslips.FirstOrDefault(p => p.EmployeeId == slip.EmployeeId);
            // Basic wages and each monthly deduction have their own reporting lines. Weekly,
            // per-task and external/sub-contractor work is the commission-style component.
            var basicSalary = applied?.Lines.Where(l => IsBasicLine(l.ComponentName)).Sum(l => l.Amount) ?? 0;
            // Everything above basic pay on the gross goes to the bonus expense, with a floor of
            // 0. For example, gross 1,200 with basic 1,000 gives a bonus of 200.
            var bonus = Math.Max(slip.Gross - basicSalary, 0);

            var debits = new List<JournalLineInput>();
            if (basicSalary > 0) debits.Add(new(payrollExpense, basicSalary, 0, Narration: "Wages for " + slip.EmployeeName));
            if (bonus > 0) debits.Add(new(bonusExpense, bonus, 0, Narration: "Commission & bonus for " + slip.EmployeeName));

            var partyPayable = _db.Parties.Where(p => p.Id == slip.PartyId).Select(p => p.LedgerAccountId).FirstOrDefault();
            // A party without its own ledger account resolves to Guid.Empty and falls back to the
            // shared payable-subs account.
            var creditAccount = partyPayable != Guid.Empty ? partyPayable : payableSubs;
            var credits = new List<JournalLineInput> { new(creditAccount, 0, slip.Net, Narration: "Net payable") };
            if (slip.Deduction > 0) credits.Add(new(delivery, 0, slip.Deduction, Narration: "Payroll deductions held"));
            if ((applied?.OpeningPrepayment ?? 0) > 0) credits.Add(new(prepayment, 0, applied!.OpeningPrepayment, Narration: "Prior overpayment credit"));
            if ((applied?.NewPrepayment ?? 0) > 0) debits.Add(new(prepayment, applied!.NewPrepayment, 0, Narration: "Recoverable overpayment"));
            // Bonus settlement is taken out of the net settlement so it is booked once, under the
            // bonus expense, and not twice.
            var netSettlement = (applied?.NetSettlement ?? 0m) - (applied?.BonusSettlement ?? 0m);
            if (netSettlement > 0) debits.Add(new(payrollExpense, netSettlement, 0, Narration: "Net settlement for " + slip.EmployeeName));
            else if (netSettlement < 0) credits.Add(new(payrollExpense, 0, -netSettlement, Narration: "Net settlement for " + slip.EmployeeName));
            var bonusSettlement = applied?.BonusSettlement ?? 0m;
            if (bonusSettlement > 0) debits.Add(new(bonusExpense, bonusSettlement, 0, Narration: "Recorded bonus for " + slip.EmployeeName));
            else if (bonusSettlement < 0) credits.Add(new(bonusExpense, 0, -bonusSettlement, Narration: "Bonus settlement for " + slip.EmployeeName));
            if ((applied?.BeyondContract ?? 0) > 0) debits.Add(new(beyondContract, applied!.BeyondContract, 0, Narration: "Pay beyond contract for " + slip.EmployeeName));
            // A positive recovery credits advances, since the advance is repaid from pay. A
            // negative recovery debits advances by its absolute value.
            if ((applied?.AdvanceRecovery ?? 0) != 0) (applied!.AdvanceRecovery > 0 ? credits : debits).Add(applied.AdvanceRecovery > 0 ? new JournalLineInput(advances, 0, applied.AdvanceRecovery, Narration: "Advance applied for " + slip.EmployeeName) : new JournalLineInput(advances, -applied.AdvanceRecovery, 0, Narration: "Advance applied for " + slip.EmployeeName));
            if ((applied?.OverpaymentExpense ?? 0) > 0) debits.Add(new(overpayments, applied!.OverpaymentExpense, 0, Narration: "Overpayment for " + slip.EmployeeName));

            // Each payslip is dated on the last day of the run's month, whatever day it is posted.
            var posted = await _journal.PostAsync(to, JournalSource.Payroll, AllocationTargetType.Employee, slip.EmployeeId, "Payroll " + slip.EmployeeName, debits.Concat(credits).ToList(), ct);
            if (posted.IsFailure) return posted.Error!;
          }
          slip.Status = PayrollStatus.Posted;
        }
        run.Status = PayrollStatus.Posted;
        var saved = await ConcurrencySafeSave.SaveGuardedAsync(_db, RaceMessage, ct);
        return saved.IsFailure ? (Error)saved.Error! : await GetAsync(id, ct);
    }

    public Task<Result<PayrollRunDto>> PayAsync(Guid id, PayPayroll input, CancellationToken ct) =>
        _db.InTransactionAsync(async token => { await _db.LockDocumentAsync("payroll-run", id, token); return await PayCoreAsync(id, input, token); }, ct);

    private async Task<Result<PayrollRunDto>> PayCoreAsync(Guid id, PayPayroll input, CancellationToken ct)
    {
        if (WholeBusinessOnly() is { } scopeError) return scopeError;
        var run = await _db.PayrollRuns.Include(r => r.Payslips).FirstOrDefaultAsync(r => r.Id == id, ct);
        if (run is null) return Error.NotFound("Payroll run not found.");
        // Only a posted run can be paid, so the disbursement is never journaled before the payslip
        // postings.
        if (run.Status != PayrollStatus.Posted) return Error.Conflict("Only an approved payroll run can be paid.");

        var account = await FinancialAccountResolver.ResolveAsync(_db, input.FinancialAccountId, ct);
        if (account is null) return Error.Validation("No financial account configured. Add one in Settings → Accounts.");
        var payable = await ResolveOrCreateAccountAsync("2200", "Salary Payable", AccountType.Liability, NormalBalance.Credit, ct);
        var postedAccount = await _branch.PostThroughAccountAsync(account.Id, ct);
        if (postedAccount.IsFailure) return postedAccount.Error!;

        var payroll = await _journal.PostAsync(input.Date, JournalSource.Payroll, null, null, "Payroll disbursement " + run.Number,
            [new(payable, run.TotalNet, 0, Narration: "Net salary paid"), new(account.LedgerAccountId, 0, run.TotalNet, Narration: "Cash/Bank")], ct);
        if (payroll.IsFailure) return payroll.Error!;
        // The cached balance drops by the same net that was credited to the account's ledger line.
        account.CurrentBalance -= run.TotalNet;
        run.Status = PayrollStatus.Paid; run.PaidDate = input.Date;
        foreach (var slip in run.Payslips) slip.Status = PayrollStatus.Paid;
        // The legacy repair runs again after payment, inside the same transaction, so a repair
        // failure leaves the run unpaid.
        var repair = await RepairLegacyAccrualsAsync(ct);
        if (repair.IsFailure) return repair.Error!;
        await _db.SaveChangesAsync(ct);
        return await GetAsync(run.Id, ct);
    }

    private async Task<Result> RepairLegacyAccrualsAsync(CancellationToken ct)
    {
        do
        {
            // Reconcile the oldest performed period that still has confirmed sales:
            // positive settlement becomes a receivable until it is applied later; a net deficit can
            // only reference payroll due in an unpaid carried-work month.
            var oldestPerformed = await _db.EmployeePeriodAccruals.AsNoTracking().OrderBy(r => r.From).Select(r => (DateOnly?)r.From).FirstOrDefaultAsync(ct);
            var period = oldestPerformed is null ? null : await _db.EmployeePeriodAccruals.FirstOrDefaultAsync(r => r.From == oldestPerformed, ct);
            if (period is null) break;
            var from = period.From;
            var to = period.To;
            var outstanding = await _db.ParentSales.AsNoTracking().Where(sale => sale.Status == SaleStatus.Confirmed && sale.OccurredAt >= from.ToDateTime(TimeOnly.MinValue) && sale.OccurredAt < to.AddDays(1).ToDateTime(TimeOnly.MinValue)
                && (from <= new DateOnly(2026,6,30) ? sale.WorkerNodeId != null : sale.AttributionKind == ServiceableAttributionKind.External || (sale.AttributionKind == ServiceableAttributionKind.Node && sale.ResponsibilityState == AttributionResponsibilityState.ExecutionPending)))
                .ToListAsync(ct);
            // Sales with no worker node are grouped under Guid.Empty. That key is then excluded
            // from employeeIds, so unattributed quantity never reaches an employee.
            var sold = outstanding.GroupBy(sale => sale.WorkerNodeId ?? Guid.Empty).ToDictionary(group => group.Key, group => group.Sum(sale => sale.Quantity));
            var success = outstanding.GroupBy(sale => (Guid?)sale.WorkerNodeId ?? sale.SubcontractorTenantId ?? Guid.Empty).ToDictionary(group => group.Key, group => group.Sum(sale => sale.PayableAmount));
            var owed = period.Money.GetValueOrDefault();
            var payType = (PayType)period.PayType;
            var basicType = period.Task;
            var employeeIds = success.Keys.Where(id => id != Guid.Empty).Concat(sold.Keys.Where(id => id != Guid.Empty)).ToHashSet();
            var employees = await _db.Employees.AsNoTracking().Where(e => employeeIds.Contains(e.Id)).ToListAsync(ct);
            // Cost and success are now each one part of a fixed 100% split. A missing
            // settlement part falls back to recorded production so historical rows keep their value.
            var (costWeight, successWeight) = CommissionWeights.Effective(payType, employees.Select(row => row.Id).ToList(), employees.ToDictionary(row => row.Id, row => (payType switch
            {
                PayType.FixedDailySalary or PayType.FixedWeeklySalary or PayType.PerTask or PayType.SubContractor => row.FinalCostWeight,
                PayType.SingleStep or PayType.MultiStep or PayType.MultiStepOneTime => row.FinalSuccessWeight,
                _ => null,
            })!.Value)) ?? new(0m, employees.Where(row => (row.BasicWorkerTasks ?? 0) <= 1 || row.BasicWorkerTasks == basicType).Sum(row => row.BasicQuantity ?? 0m));
            var settlesByEmployee = new Dictionary<Guid, decimal>();
            var nodes = await _db.PartyNodes.AsNoTracking().Where(node => node.NodeType == PartyNodeType.DeliveryStaff && node.SourceId != null
                && (node.EffectiveTo == null || node.EffectiveTo >= from) && (node.EffectiveFrom == null || node.EffectiveFrom <= to)).ToListAsync(ct);
            foreach (var employee in employees)
            {
                // When several delivery-staff nodes overlap the period, the one with the latest
                // EffectiveFrom wins, and a null start counts as the earliest.
                var node = nodes.OrderBy(row => row.EffectiveFrom ?? DateOnly.MinValue).LastOrDefault(row => row.SourceId == employee.Id);
                if (node is not null) settlesByEmployee[employee.Id] = success.GetValueOrDefault(node.Id);
            }
            // Split the cost target. Even one money target keeps the calculation identical
            // while storing the success slice in existing paid rows.
            var costs = CommissionWeights.SettlementSplit(employees.Select(row => row.Id).ToList(), employees.ToDictionary(row => row.Id, row => costWeight), owed);
            Dictionary<Guid, decimal> settlements; string basis;
            // An all-zero split still produces a total-only row, as the one-part split does.
            if (settlesByEmployee.Count > 0)
            {
                // The sales database may expose a SalaryType discriminator that predates this
                // entity's permanent PayType value. Choose fields by the materialised period row's
                // enum value, never by loading HR entities through the sales mapping.
                var weights = CommissionWeights.SettlementSplit(employees.Select(row => row.Id).ToList(), employees.ToDictionary(row => row.Id, row => successWeight), owed);
                // The weights are percentages, so owed × weight / 100 is the seller's money share.
                // For example, 250.00 × 40 / 100 = 100.00.
                var sellers = settlesByEmployee.ToDictionary(pair => pair.Key, pair => Math.Round(owed * weights.GetValueOrDefault(pair.Key) / 100, 2));
                // Each seller's share is rounded to cents, so the shares can miss the rounded
                // total by a cent or two. The first seller absorbs that skew so the settlements
                // add back to owed. For example, owed 100.00 split three ways gives 33.33 × 3 =
                // 99.99, and the first seller gets 33.34.
                settlements = Math.Round(owed, 2) - sellers.Values.Sum() is var skew && skew != 0 ? sellers.Keys.First() is var first && settlesByEmployee.ContainsKey(first) ? new Dictionary<Guid, decimal>(sellers) { [first] = sellers[first] + skew } : sellers : sellers;
                basis = CommissionWeights.SuccessLabel(payType);
            }
            else { settlements = employees.Where(row => row.Id != Guid.Empty).ToDictionary(row => row.Id, row => costs.GetValueOrDefault(row.Id)); basis = "legacy"; }
            // SingleStep is stored as MultiStepOneTime from here on. Weights and labels above were
            // chosen using the original value.
            if (payType == PayType.SingleStep) payType = PayType.MultiStepOneTime;
            foreach (var row in settlements)
                _db.PartyCommissions.RemoveRange(await _db.PartyCommissions.Where(x => x.PeriodFrom == from && x.PeriodTo == to && x.WorkerEmployeeId == row.Key).ToListAsync(ct));
            // Linemen contribute successful party quantity only. Their recorded wage belongs to payroll.
            // Legacy single-basket accounting used scheduled days × customer quantity. The
            // named target is extra work assigned before sale; it cannot be bought or approved back.
            _db.EmployeePeriodAccruals.RemoveRange(period);
            foreach (var employee in employees)
                _db.PartyCommissions.Add(new PartyCommission
                {
                    PeriodFrom = from, PeriodTo = to, WorkerEmployeeId = employee.Id, LinemanEmployeeId = null,
                    SuccessNodeId = nodes.FirstOrDefault(node => node.SourceId == employee.Id)?.Id,
                    DaysWorked = 0, QuantityDelivered = sold.GetValueOrDefault(employee.Id), AmountEarned = settlements.GetValueOrDefault(employee.Id),
                    CostAmount = costs.GetValueOrDefault(employee.Id), SuccessAmount = Math.Round(settlements.GetValueOrDefault(employee.Id) - costs.GetValueOrDefault(employee.Id), 2),
                });
            // The net difference between settlements and the amount owed becomes a new accrual for
            // this period; a positive or negative gap is stored as its absolute value. A zero net
            // writes no row, so the loop can finish.
            var net = Math.Round(settlements.Sum(row => row.Value) - owed, 2);
            if (net != 0) _db.EmployeePeriodAccruals.Add(new EmployeePeriodAccrual
            { From = from, To = to, Count = payType == PayType.PerTask ? settlements.Count : 0, TaskCost = owed, BasicType = basicType,
              Money = net > 0 ? net : Math.Abs(net), PayType = (int)payType, RecognizedSales = sold.Values.Sum(),
              BasicDays = costs.Count, BasicQuantity = costs.Sum(row => row.Value), BasicWorkerTasks = basicType,
            });
            // Preserve the user's northwest-corner basket amounts while replacing the old even
            // split. A contract used to hold both money baskets with a timestamped historical rate.
            var now = DateTimeOffset.UtcNow;
            var rateEffectiveAt = new DateTimeOffset(period.From.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            var contract = await _db.EmployeeSalaries.AsNoTracking().Where(r => r.EmployeeId == period.EmployeeId && r.From <= period.From)
                .OrderByDescending(r => r.From).ThenByDescending(r => r.CreatedAt).FirstOrDefaultAsync(ct);
            if (contract is null) { await _db.SaveChangesAsync(ct); continue; }
            var currentRate = await _db.EmployeeSalaries.AsNoTracking().Where(r => r.EmployeeId == period.EmployeeId && r.From == contract.From && r.EffectiveAt <= rateEffectiveAt)
                .OrderByDescending(r => r.EffectiveAt).ThenByDescending(r => r.CreatedAt).FirstOrDefaultAsync(ct);
            // Put the paid amount in the matching basket first: cost rows drain the part
            // basket, success rows drain the settlement basket, and whatever is left over lands on the
            // destination's own part.
            var historic = currentRate ?? await _db.EmployeeSalaries.FirstOrDefaultAsync(r => r.EmployeeId == period.EmployeeId && r.From == contract.From && r.EffectiveAt <= rateEffectiveAt, ct);
            var costAmount = period.BasicQuantity * (historic?.RatePerUnit ?? contract.RatePerUnit);
            var successAmount = historic?.Settlement ?? contract.Settlement;
            decimal RateFor(decimal amount, decimal units) => units <= 0 ? 0 : Math.Round(amount / units, 4);
            foreach (var part in new[] { EmployeeCostPart.FromContract(contract, RateFor(costAmount, period.BasicQuantity)), EmployeeCostPart.Success(RateFor(successAmount, period.RecognizedSales)) })
            {
                var origins = await _db.SalaryRows.CountAsync(row => row.EmployeeId == contract.EmployeeId && row.From == contract.From && row.To == contract.To && row.Kind == part.Kind && row.Tag == part.Tag && row.CreatedAt < contract.CreatedAt, ct);
                var inserted = false;
                // The loop retries once on a detected race: the catch filter only swallows the
                // exception when attempt is 0, so a second race propagates to the caller.
                for (var attempt = 0; !inserted; attempt++)
                    try
                    {
                        await using var transaction = await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
                        // The advisory lock key covers employee, contract window, part kind and
                        // tag, plus the count of earlier rows. Two writers of the same basket
                        // therefore serialise, while different baskets never block each other.
                        await _db.Database.ExecuteSqlInterpolatedAsync($@"SELECT pg_advisory_xact_lock(hashtext({$"salary:{contract.EmployeeId}:{contract.From:yyyy-MM-dd}:{contract.To:yyyy-MM-dd}:{part.Kind}:{part.Tag}:{origins}"}))", ct);
                        var preserved = origins > 0 ? await _db.EmployeeSalaries.AsNoTracking().FirstAsync(r => r.EmployeeId == contract.EmployeeId && r.From == contract.From && r.To == contract.To && r.Kind == part.Kind && r.Tag == part.Tag && r.CreatedAt < contract.CreatedAt, ct) : contract;
                        var rate = currentRate ?? await _db.EmployeeSalaries.AsNoTracking().Where(r => r.EmployeeId == contract.EmployeeId && r.From == contract.From && r.EffectiveAt <= rateEffectiveAt).OrderByDescending(r => r.EffectiveAt).ThenByDescending(r => r.CreatedAt).FirstOrDefaultAsync(ct) ?? preserved;
                        // When the chosen rate row carries no part of this kind and tag there is
                        // nothing to price, so the loop exits without inserting. The break also
                        // ends the retry loop.
                        if (!rate.Rates.Any(r => r.Kind == part.Kind && r.Tag == part.Tag)) break;
                        if (currentRate is not null) await _db.Database.ExecuteSqlRawAsync(@"INSERT INTO ""SalaryRows""(""Id"",""CreatedAt"",""UpdatedAt"",""TenantId"",""EmployeeId"",""From"",""To"",""Kind"",""Tag"",""IsSingleTask"",""RatePerUnit"") VALUES ({0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10}) ON CONFLICT DO NOTHING", Guid.CreateVersion7(), now, now, contract.TenantId, contract.EmployeeId, contract.From, contract.To, part.Kind, part.Tag, false, part.RatePerUnit);
                        else
                        {
                            var source = currentRate ?? rate;
                            var pricedParts = source.Rates.Select(r => r == part ? r with { RatePerUnit = part.RatePerUnit } : r).ToArray();
                            var row = new SalaryRow { Id = Guid.CreateVersion7(), EmployeeId = source.EmployeeId, From = source.From, To = source.To, EffectiveAt = rateEffectiveAt, CreatedAt = now, Kind = part.Kind, Tag = part.Tag, IsSingleTask = source.IsSingleTask, RatePerUnit = part.RatePerUnit, PriceBookId = source.PriceBookId, RateCardNodeId = source.RateCardNodeId };
                            _db.SalaryRows.Add(row);
                            await _db.SaveChangesAsync(ct);
                            // Closure rows so the salary row can be ended later.
                            var incoming = pricedParts.Where(rr => rr.RatePerUnit > 0 || RewardModel.Unpaid(rr.Kind)).Select(rr => Guid.CreateVersion7()).ToArray();
                            row.RewardsJson = ClosureRewards.Encode(incoming);
                            for (var i = 0; i < pricedParts.Length; i++) if (pricedParts[i].RatePerUnit > 0 || RewardModel.Unpaid(pricedParts[i].Kind))
                                    _db.Add(new EmployeeSalaryReward { Id = incoming[i], EmployeeId = source.EmployeeId, From = source.From, To = source.To, EffectiveAt = rateEffectiveAt, CreatedAt = now, Kind = pricedParts[i].Kind, Tag = pricedParts[i].Tag, RatePerUnit = pricedParts[i].RatePerUnit, Closed = false });
                        }
                        await _db.SaveChangesAsync(ct);
                        await transaction.CommitAsync(ct);
                        inserted = true;
                    }
                    catch (Exception exception) when (ConcurrencySafeSave.IsRace(exception) && attempt == 0) { }
            }
            await _db.SaveChangesAsync(ct);
        }
        while (true);
        return Result.Success();
    }

    public async Task<PayrollDeductionsDto> DeductionsAsync(CancellationToken ct)
    {
        if (WholeBusinessOnly() is not null) return new(0m, []);
        var held = await HeldDeductionsAsync(ct);
        var account = await _db.DeductionPayable;
        var entries = await _db.JournalLines.AsNoTracking()
            .Where(l => l.AccountId == account && l.Narration == "Payroll deductions held")
            .Select(l => new PayrollDeductionsEntry(l.Date, l.Credit, l.Memo, l.EntryId))
            .OrderByDescending(e => e.Date).ThenByDescending(e => e.EntryId).Take(50).ToListAsync(ct);
        return new(held, entries);
    }

    private async Task<decimal> HeldDeductionsAsync(CancellationToken ct)
    {
        var account = await _db.DeductionPayable;
        // The held amount is the running credits minus debits on the deduction account: holds add
        // to it and settlements take it away.
        return await _db.JournalLines.AsNoTracking().Where(line => line.AccountId == account)
            .Select(l => l.Credit - l.Debit).SumAsync(ct);
    }

    public Task<Result<PayrollDeductionsDto>> SettleDeductionsAsync(SettlePayrollDeductions input, CancellationToken ct) =>
        _db.InTransactionAsync(token => SettleDeductionsCoreAsync(input, token), ct);

    private async Task<Result<PayrollDeductionsDto>> SettleDeductionsCoreAsync(SettlePayrollDeductions input, CancellationToken ct)
    {
        if (WholeBusinessOnly() is { } scopeError) return scopeError;
        if (input.Amount <= 0) return Error.Validation("Amount must be positive.");
        var fresh = _db.LatestJournalDate();
        // The posting date must fall between the latest journal date and the allowed number of
        // future days after it, so nothing is posted back in time.
        if (input.Date < fresh || input.Date > fresh.AddDays(AccountingDayPolicy.ManualPostingFutureDays)) return Error.Validation($"The posting date must be between {fresh} and {fresh.AddDays(AccountingDayPolicy.ManualPostingFutureDays)}.");
        var validPayMethods = await _db.LedgerAccounts.AsNoTracking()
            .Where(account => account.Type == AccountType.Asset)
            .Where(account => account.Code == LedgerCodes.Cash || account.Code.StartsWith(LedgerCodes.BankPrefix))
            .Select(account => (Guid?)account.Id)
            .ToListAsync(ct);
        var paidBy = InputCodec.Text(input.PaidBy, InputCodec.Account)!;
        if (!validPayMethods.Contains(paidBy)) return Error.Validation("Deductions are account-paid: pick the account money is leaving. Rider cash-in-hand is handled on the rider's collection sheet before it reaches the business, so it isn't offered here.");
        var notes = InputCodec.Text(input.Notes); var memo = input.TenantRun
            ? $"External labour settlement — {notes ?? "wages"}"
            : notes is null ? $"Payroll deduction paid — {paidBy}" : $"Payroll deduction paid — {paidBy} — {notes}";
        var Source = await FinancialAccountResolver.ResolveAsync(_db, paidBy, ct);
        if (Source is null) return Error.Validation("That paying account isn't set up in Accounts & Payments.");
        var deductionAccount = await ResolveOrCreateAccountAsync(LedgerCodes.DeliveryPayable, LedgerCodes.Names[LedgerCodes.DeliveryPayable], AccountType.Liability, NormalBalance.Credit, ct);
        var held = await HeldDeductionsAsync(ct);
        // A settlement may never exceed what is currently held, so the deduction account cannot go
        // into debit through this path.
        if (input.Amount > held) return Error.Validation($"Only {held:N2} is deducted from pay right now — can't settle {input.Amount:N2}.");
        var postedSource = await _branch.PostThroughAccountAsync(Source.Id, ct);
        if (postedSource.IsFailure) return postedSource.Error!;
        var posted = await _journal.PostAsync(input.Date, JournalSource.Payroll, null, null, memo + " [deduction]",
            [new(deductionAccount, input.Amount, 0, Narration: "Deduction paid"), new(Source.LedgerAccountId, 0, input.Amount, Narration: paidBy.ToString())], ct);
        if (posted.IsFailure) return posted.Error!;
        // The cached balance of the paying account drops by the amount that was credited to its
        // ledger account.
        Source.CurrentBalance -= input.Amount;
        await _db.SaveChangesAsync(ct);
        return await DeductionsAsync(ct);
    }
}
