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
///  - every active employee is paid for a payroll period, salaried or commission/task
///  - a salaried employee owes units in a given day only if an attendance row exists for them that day
///  - salaried amount per month = round(CurrentSalary * scheduled_units_in_period
///    / structured_scheduled_units_for_the_month, 2), split per component by the components'
///    weight ratio so the whole breakdown adds back to the component row
///  - un-attended assigned days then deduct the employee's ScheduleDeviationDeductionMode amount —
///    the defaulted employee override, else the catalog policy's — only for days on or after the
///    employee's JoinedDate; Hours pays the unit rate, Days pays the structured day rate
///  - commission/task employees are paid recorded production. "Quantity per day" means the task
///    count recorded for that employee on each work day — matching how the commission
///    report measures the same activity;
///    never additional-quantity arithmetic
///  - ordinary absences are unpaid but do NOT displace commission/task pieces already recorded that
///    day: DayStatus tells the two apart, and list officers are banned from recording work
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

    // ---- payroll is a whole-business function ------------------------------------
    // Only the holding-level owner scope opens or runs a payroll. A branch head must not see the
    // rows, so each payroll entry point states its own rule here.
    private Error? WholeBusinessOnly() =>
        _db.HrBranchScope is not null
            ? Error.Forbidden("Payroll covers every branch, so only the owner can open or run it.")
            : null;

    public async Task<Result<PayrollRunDto>> GetAsync(Guid id, CancellationToken ct)
    {
        if (WholeBusinessOnly() is { } scopeError) return scopeError;
        var run = await _db.PayrollRuns.AsNoTracking().Include(r => r.Payslips).ThenInclude(p => p.Lines).FirstOrDefaultAsync(r => r.Id == id, ct);
        return run is null ? Error.NotFound("Payroll run not found.")
            : Result.Success(ToDto(run, await EmployeeNamesAsync(run, ct)));
    }

    public Task<Result<PayrollRunDto>> RunAsync(RunPayroll input, CancellationToken ct) =>
        _db.InTransactionAsync(token => RunCoreAsync(input, token), ct);

    private static string Num(decimal v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    // Unpaid dates only matter while a presence contract still owns the month. Pre-fetch the
    // batch once (per-day queries would multiply DB round trips across the month). The result
    // stays available to preview, run, and export, but the table is intentionally not persisted
    // by them.
    private async Task<Dictionary<Guid, Dictionary<DateOnly, decimal>>> UnpaidDaysAsync(List<Guid> ids, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Approved unpaid leave, one whole day per calendar day of the request inside the range.
        var leaves = await _db.LeaveRequests.AsNoTracking()
            .Where(r => ids.Contains(r.EmployeeId) && r.Type == LeaveType.Unpaid && r.Status == LeaveStatus.Approved
                && r.FromDate <= to && r.ToDate >= from)
            .Select(r => new { r.EmployeeId, r.FromDate, r.ToDate })
            .ToListAsync(ct);
        var days = new Dictionary<Guid, Dictionary<DateOnly, decimal>>();
        foreach (var r in leaves)
        {
            var byDay = days.TryGetValue(r.EmployeeId, out var d) ? d : days[r.EmployeeId] = new Dictionary<DateOnly, decimal>();
            for (var day = r.FromDate < from ? from : r.FromDate; day <= r.ToDate && day <= to; day = day.AddDays(1))
                byDay[day] = 1m;
        }
        return days;
    }

    internal static bool IsBasicLine(string name) => BasicLinePattern.IsMatch(name);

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
        return saved.IsFailure ? saved.Error! : await GetAsync(runId, ct);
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

    public Task<Result<PayrollRunDto>> PayAsync(Guid id, PayPayroll input, CancellationToken ct) =>
        _db.InTransactionAsync(async token => { await _db.LockDocumentAsync("payroll-run", id, token); return await PayCoreAsync(id, input, token); }, ct);

    private async Task<Result<PayrollRunDto>> PayCoreAsync(Guid id, PayPayroll input, CancellationToken ct)
    {
        if (WholeBusinessOnly() is { } scopeError) return scopeError;
        var run = await _db.PayrollRuns.Include(r => r.Payslips).FirstOrDefaultAsync(r => r.Id == id, ct);
        if (run is null) return Error.NotFound("Payroll run not found.");
        // Only a posted run can be paid, so the disbursement is never journaled before the payslip
        // postings.
        if (run.Status != PayrollStatus.Approved) return Error.Conflict("Only an approved payroll run can be paid.");

        var account = await FinancialAccountResolver.ResolveAsync(_db, input.FinancialAccountId, ct);
        if (account is null) return Error.Validation("No financial account configured. Add one in Settings → Accounts.");
        var payable = await ResolveOrCreateAccountAsync("2200", "Salary Payable", AccountType.Liability, NormalBalance.Credit, ct);
        var postedAccount = await _branch.PostThroughAccountAsync(account.Id, ct);
        if (postedAccount.IsFailure) return postedAccount.Error!;

        var payroll = await _journal.PostAsync(input.Date, JournalSource.Auto, null, null, "Payroll disbursement " + run.Number,
            [new(payable, run.TotalNet, 0, Memo: "Net salary paid"), new(account.LedgerAccountId, 0, run.TotalNet, Memo: "Cash/Bank")], ct);
        if (payroll.IsFailure) return payroll.Error!;
        // The cached balance drops by the same net that was credited to the account's ledger line.
        account.CurrentBalance -= run.TotalNet;
        run.Status = PayrollStatus.Paid; run.PaidDate = input.Date;
        foreach (var slip in run.Payslips) slip.Status = PayrollStatus.Paid;
        // The legacy repair runs again after payment, inside the same transaction, so a repair
        // failure leaves the run unpaid.
        var repair = await RepairSalaryPayableSettlementAsync(false, ct);
        if (repair.IsFailure) return repair.Error!;
        await _db.SaveChangesAsync(ct);
        return await GetAsync(run.Id, ct);
    }

    public Task<Result<PayrollDeductionsDto>> SettleDeductionsAsync(SettlePayrollDeductions input, CancellationToken ct) =>
        _db.InTransactionAsync(token => SettleDeductionsCoreAsync(input, token), ct);

}
