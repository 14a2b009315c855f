using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Hr;

/// <summary>
/// Daily attendance, HR settings and staff self check-in.
/// </summary>
public interface IAttendanceService
{
    /// <summary>
    /// Returns the scheme that UpdateSettingsAsync partly overwrites.
    /// </summary>
    Task<HrSettingsDto> GetSettingsAsync(CancellationToken ct);

    /// <summary>Partial save: only the fields actually present in the payload change; a
    /// value that would make the scheme nonsense is rejected, never silently clamped.
    /// <c>ShowTimes</c> may be the only field sent (neither GPS nor shifts active).</summary>
    Task<Result<HrSettingsDto>> UpdateSettingsAsync(HrSettingsDto input, CancellationToken ct);

    /// <summary>Mark (or correct) one day. A correction keeps the SAME row — corrections
    /// are common and must not need someone to remember the old one existed.</summary>
    Task<Result<AttendanceDto>> MarkAsync(MarkAttendance input, CancellationToken ct);

    /// <summary>Mark a few employees the same. Reports how many were saved rather than
    /// failing the whole batch on one row — a roster with one bad entry should not lose
    /// the other nineteen, and the caller needs to know which ones went through.</summary>
    Task<Result<int>> MarkBulkAsync(MarkAttendanceBulk input, CancellationToken ct);

    /// <summary>
    /// Dates are inclusive; a null employeeId covers everyone.
    /// </summary>
    Task<IReadOnlyList<AttendanceDto>> ListAsync(DateOnly from, DateOnly to,
        Guid? employeeId, CancellationToken ct);

    /// <summary>
    /// Summary over the same inclusive range as ListAsync.
    /// </summary>
    Task<AttendanceSummaryDto> SummaryAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>Who is marked today — and, separately, who is not. Without a positive list
    /// of the unmarked an absence is indistinguishable from a mistake.</summary>
    Task<AttendanceTodayDto> TodayAsync(CancellationToken ct);

    /// <summary>The signed-in employee's OWN rows only. A 404 (not a 403) when their
    /// account isn't tied to an active employee — the caller can't see other people, and
    /// a 404 doesn't reveal that a different, real account was tied to a now-deactivated
    /// employee.</summary>
    Task<MyAttendanceDto> MineAsync(CancellationToken ct);

    // Staff self-check-in
    Task<SelfCheckInResult> SelfCheckInAsync(CancellationToken ct);
}

/// <summary>
/// Pay records of employees outside a payroll run.
/// </summary>
public interface IEmployeePayService
{
    /// <summary>
    /// A null employeeId lists every employee's pay.
    /// </summary>
    Task<PagedResult<EmployeePayDto>> ListAsync(PageRequest page, Guid? employeeId, CancellationToken ct);

    /// <summary>
    /// Totals for one employee, or for all when null.
    /// </summary>
    Task<EmployeePaySummaryDto> SummaryAsync(Guid? employeeId, CancellationToken ct);

    Task<Result<EmployeePayDto>> CreateAsync(CreateEmployeePay input, CancellationToken ct);

    /// <summary>
    /// Delete, not cancel: unlike the cash book, pay rows are removed.
    /// </summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}

/// <summary>
/// Employee records; other services resolve the caller through FindEmployeeIdForUserAsync.
/// </summary>
public interface IEmployeeService
{
    /// <summary>
    /// Paged list items, lighter than the full EmployeeDto.
    /// </summary>
    Task<PagedResult<EmployeeListItem>> ListAsync(PageRequest page, CancellationToken ct);
    /// <summary>
    /// Headline counts for the employee list.
    /// </summary>
    Task<EmployeeSummaryDto> SummaryAsync(CancellationToken ct);
    /// <summary>
    /// Full record for one employee, or a failure when the id is unknown.
    /// </summary>
    Task<Result<EmployeeDto>> GetAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Input type is separate from UpdateEmployee, so create and update can require different
    /// fields.
    /// </summary>
    Task<Result<EmployeeDto>> CreateAsync(CreateEmployee input, CancellationToken ct);
    /// <summary>
    /// Same Result shape as GetAsync, so a missing id fails rather than throws.
    /// </summary>
    Task<Result<EmployeeDto>> UpdateAsync(Guid id, UpdateEmployee input, CancellationToken ct);

    /// <summary>The CALLER's own employee id (for joining a dossier's finance list), or
    /// null when their account isn't tied to an active employee. It deliberately FILTERS
    /// an inactive tie out — "active and any tie at all" are different gates, and the
    /// latter is what resurrects a row the admin already deactivated.</summary>
    Task<Guid?> FindEmployeeIdForUserAsync(Guid userId, CancellationToken ct);
}

/// <summary>
/// Dossiers are per year; see GetAsync for the window rule.
/// </summary>
public interface IHrDossierService
{
    /// <summary>One employee's whole HR dossier for a year. A 404 SHAPE for both a missing
    /// id and an out-of-window year — "wrong year" and "wrong id" must produce the same answer.</summary>
    Task<Result<EmployeeDossierDto>> GetAsync(Guid employeeId, int? year, CancellationToken ct);

    /// <summary>THIS caller's own dossier (the Mine self-service twin of <see cref="GetAsync"/>):
    /// their latest ACTIVE tie via <c>IEmployeeService.FindEmployeeIdForUserAsync</c>, else the
    /// same 404 SHAPE as an unknown id.</summary>
    Task<Result<EmployeeDossierDto>> MineAsync(int? year, CancellationToken ct);
}

/// <summary>
/// Leave requests with a decision step, balances and self-service.
/// </summary>
public interface ILeaveService
{
    /// <summary>
    /// Each null filter widens the list.
    /// </summary>
    Task<IReadOnlyList<LeaveRequestDto>> ListAsync(int? year, Guid? employeeId, LeaveStatus? status, CancellationToken ct);
    Task<Result<LeaveRequestDto>> CreateAsync(CreateLeaveRequest input, CancellationToken ct);
    /// <summary>
    /// The decision goes through its own input.
    /// </summary>
    Task<Result<LeaveRequestDto>> DecideAsync(Guid id, DecideLeaveRequest input, CancellationToken ct);
    /// <summary>
    /// Cancel returns no DTO, only success or failure.
    /// </summary>
    Task<Result> CancelAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// A null year selects the default year.
    /// </summary>
    Task<LeaveBalancesDto> BalancesAsync(int? year, CancellationToken ct);
    // ── Employee self-service ──
    Task<MyLeaveDto> MineAsync(int? year, CancellationToken ct);
    /// <summary>
    /// Self-service create; the employee comes from the caller, not the input.
    /// </summary>
    Task<Result<LeaveRequestDto>> CreateMineAsync(CreateMyLeaveRequest input, CancellationToken ct);
}

/// <summary>
/// Payroll runs move from run to post to pay.
/// </summary>
public interface IPayrollService
{
    /// <summary>
    /// Lists runs without their payslip lines.
    /// </summary>
    Task<IReadOnlyList<PayrollRunListItem>> ListAsync(CancellationToken ct);
    /// <summary>
    /// Full run with its payslips and lines.
    /// </summary>
    Task<Result<PayrollRunDto>> GetAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Creates a run from the input.
    /// </summary>
    Task<Result<PayrollRunDto>> RunAsync(RunPayroll input, CancellationToken ct);
    /// <summary>
    /// Posts a run without paying it.
    /// </summary>
    Task<Result<PayrollRunDto>> PostAsync(Guid id, CancellationToken ct);

    /// <summary>Posts the run. Pays only when a wallet is given, on a non-zero pay date, and
    /// only the part of each payslip not already settled. Idempotent: paid lines are skipped.</summary>
    Task<Result<PayrollRunDto>> PayAsync(Guid id, PayPayroll input, CancellationToken ct);

    /// <summary>
    /// Open scheduled deductions that SettleDeductionsAsync pays out.
    /// </summary>
    Task<PayrollDeductionsDto> DeductionsAsync(CancellationToken ct);

    /// <summary>Posts one payment per open deduction, totalled by employee and currency. A voided
    /// settlement releases its share back to the pool, and the release survives re-computing the
    /// journal entries — so the two must never disagree.</summary>
    Task<Result<PayrollDeductionsDto>> SettleDeductionsAsync(SettlePayrollDeductions input, CancellationToken ct);

    /// <summary>Add a line to a draft payslip (e.g. a one-time allowance). Non-scheduled lines
    /// never participate in deduction-settlement pool computation — the pool counts only
    /// <c>FromSchedule = true</c> negative lines.</summary>
    Task<Result<PayrollRunDto>> AddLineAsync(Guid runId, Guid payslipId, AddPayslipLine input, CancellationToken ct);

    /// <summary>
    /// Removing lines is limited to the named payslip of the named run.
    /// </summary>
    Task<Result<PayrollRunDto>> RemoveLineAsync(Guid runId, Guid payslipId, Guid lineId, CancellationToken ct);
    /// <summary>
    /// Caller's own payslips only.
    /// </summary>
    Task<IReadOnlyList<MyPayslipDto>> MyPayslipsAsync(CancellationToken ct);
}

/// <summary>
/// Sales targets per employee and period.
/// </summary>
public interface ISalesTargetService
{
    /// <summary>
    /// Targets overlapping the given range; a null employeeId covers everyone.
    /// </summary>
    Task<IReadOnlyList<SalesTargetDto>> ListAsync(Guid? employeeId, DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>A user's own targets that govern <paramref name="asOf"/> (payroll-staff self-view).</summary>
    Task<IReadOnlyList<SalesTargetDto>> MineAsync(Guid userId, DateOnly asOf, CancellationToken ct);
    /// <summary>
    /// Upsert: one call both creates and replaces a target.
    /// </summary>
    Task<Result<SalesTargetDto>> UpsertAsync(UpsertSalesTarget input, CancellationToken ct);
    /// <summary>
    /// Deletes the target by id.
    /// </summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}
