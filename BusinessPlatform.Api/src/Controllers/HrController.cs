/*
 * Exposes the HR HTTP API under api/hr as a thin layer: each action binds route, query or body
 * values and hands them to one of eight injected HR services, adding no logic of its own beyond
 * date defaults for sales targets. Handlers either wrap a plain service value in Ok or pass a
 * service result through ToOk or ToNoContent. The hr_payroll feature flag and the branch-staff
 * filter cover the whole controller. Many actions add a second feature flag (attendance or
 * sales_targets), and AnyMember marks the self-service endpoints that act on the caller's own
 * record. Payroll spans separate endpoints in a run, post, pay order.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Attributes here apply to every action below, so a new action inherits the hr_payroll flag and
/// the branch-staff filter unless it carries its own markers.
/// </summary>
[ApiController]
[Route("api/hr")]
[RequiresFeature("hr_payroll")]
// Employee management + payroll are HQ functions: a branch-scoped (store/warehouse)
// employee doesn't manage the HR roster. Filter-only — HR managers are unrestricted,
// so existing HQ flows are unchanged (mirrors the Reports guard).
[BranchScopedStaff]
public sealed class HrController(IEmployeeService employees, IAttendanceService attendance,
    IPayrollService payroll, IEmployeePayService employeePay, IWorkEntryService work,
    ILeaveService leave, ISalesTargetService targets, IHrDossierService dossier, ICurrentUser user) : TenantControllerBase
{
    /// <summary>
    /// Primary-constructor parameters are copied into readonly fields, and every handler reads the
    /// underscore fields rather than the raw parameters.
    /// </summary>
    private readonly IHrDossierService _dossier = dossier;
    private readonly IEmployeeService _employees = employees;
    private readonly IAttendanceService _attendance = attendance;
    private readonly IPayrollService _payroll = payroll;
    private readonly IEmployeePayService _employeePay = employeePay;
    private readonly IWorkEntryService _work = work;
    private readonly ILeaveService _leave = leave;
    private readonly ISalesTargetService _targets = targets;
    /// <summary>
    /// Only MySalesTargets reads this, passing the caller's UserId explicitly; the other
    /// self-service handlers leave caller resolution to their service.
    /// </summary>
    private readonly ICurrentUser _user = user;

    // ---- Employee personal dossier (3 year-workspaces: Employee/Records/Attendance) ----
    [HttpGet("employees/{id:guid}/dossier")]
    public async Task<IActionResult> Dossier(Guid id, [FromQuery] int? year = null,
        CancellationToken ct = default)
        => (await _dossier.GetAsync(id, year, ct)).ToOk();

    // Any signed-in staff reads ONLY their own record (no HQ gate) — the server resolves
    // the caller's employee link, so branch staff can't read another employee's data.
    [HttpGet("me/dossier")]
    [AnyMember("the caller's own HR record (attendance, leave, payslips, targets)")]
    public async Task<IActionResult> MyDossier([FromQuery] int? year = null,
        CancellationToken ct = default)
        => (await _dossier.MineAsync(year, ct)).ToOk();

    // ---- Employees ----
    [HttpGet("employees")]
    public async Task<IActionResult> ListEmployees([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, CancellationToken ct = default)
    {
        // Only page, size and search come from the query; the six trailing positional arguments
        // stay null, so no other listing options reach the service from this route. Omitted query
        // values fall back to page 1 and 25 rows.
        var request = new PageRequest(page, pageSize, search, null, null, null, null, null, null);
        return Ok(await _employees.ListAsync(request, ct));
    }

    /// <summary>
    /// The literal summary segment cannot bind to the {id:guid} route below, because the guid
    /// constraint rejects it, so both routes coexist.
    /// </summary>
    [HttpGet("employees/summary")]
    public async Task<IActionResult> EmployeesSummary(CancellationToken ct)
        => Ok(await _employees.SummaryAsync(ct));

    [HttpGet("employees/{id:guid}")]
    public async Task<IActionResult> GetEmployee(Guid id, CancellationToken ct)
        => (await _employees.GetAsync(id, ct)).ToOk();

    /// <summary>
    /// Service results from create and update go through ToOk, which turns them into the response,
    /// unlike the list actions, which wrap raw values in Ok.
    /// </summary>
    [HttpPost("employees")]
    public async Task<IActionResult> CreateEmployee([FromBody] CreateEmployee input, CancellationToken ct)
        => (await _employees.CreateAsync(input, ct)).ToOk();

    [HttpPut("employees/{id:guid}")]
    public async Task<IActionResult> UpdateEmployee(Guid id, [FromBody] UpdateEmployee input, CancellationToken ct)
        => (await _employees.UpdateAsync(id, input, ct)).ToOk();

    // ---- Attendance ----
    [HttpGet("attendance")]
    [RequiresFeature("attendance")]
    public async Task<IActionResult> ListAttendance([FromQuery] DateOnly from, [FromQuery] DateOnly to,
        [FromQuery] Guid? employeeId = null, CancellationToken ct = default)
        => Ok(await _attendance.ListAsync(from, to, employeeId, ct));

    /// <summary>
    /// Aggregates over the same from/to window that ListAttendance takes; both dates are required
    /// query values with no defaults.
    /// </summary>
    [HttpGet("attendance/summary")]
    [RequiresFeature("attendance")]
    public async Task<IActionResult> AttendanceSummary([FromQuery] DateOnly from, [FromQuery] DateOnly to,
        CancellationToken ct)
        => Ok(await _attendance.SummaryAsync(from, to, ct));

    /// <summary>
    /// Takes no date input; what counts as today is settled inside the attendance service.
    /// </summary>
    [HttpGet("attendance/today")]
    [RequiresFeature("attendance")]
    public async Task<IActionResult> AttendanceToday(CancellationToken ct)
        => Ok(await _attendance.TodayAsync(ct));

    [HttpPost("attendance")]
    [RequiresFeature("attendance")]
    public async Task<IActionResult> MarkAttendance([FromBody] MarkAttendance input, CancellationToken ct)
        => (await _attendance.MarkAsync(input, ct)).ToOk();

    /// <summary>
    /// The bulk counterpart of MarkAttendance, taking one MarkAttendanceBulk body instead of
    /// repeated single calls.
    /// </summary>
    [HttpPost("attendance/bulk")]
    [RequiresFeature("attendance")]
    public async Task<IActionResult> MarkAttendanceBulk([FromBody] MarkAttendanceBulk input,
        CancellationToken ct)
        => (await _attendance.MarkBulkAsync(input, ct)).ToOk();

    // Staff self check-in — any signed-in member may call (no HQ gate; nothing is editable).
    [HttpPost("attendance/self")]
    [RequiresFeature("attendance")]
    [AnyMember("the caller's own HR record (attendance, leave, payslips, targets)")]
    public async Task<IActionResult> SelfCheckIn(CancellationToken ct)
        => Ok(await _attendance.SelfCheckInAsync(ct));

    /// <summary>
    /// Reads the caller's own attendance with no employee id parameter, so a member cannot name
    /// someone else's record through this route.
    /// </summary>
    [HttpGet("attendance/me")]
    [RequiresFeature("attendance")]
    [AnyMember("the caller's own HR record (attendance, leave, payslips, targets)")]
    public async Task<IActionResult> MyAttendance(CancellationToken ct)
        => Ok(await _attendance.MineAsync(ct));

    /// <summary>
    /// HR settings are served by the attendance service and sit behind the attendance flag, so a
    /// company without that feature cannot read or change them here.
    /// </summary>
    [HttpGet("settings")]
    [RequiresFeature("attendance")]
    public async Task<IActionResult> GetHrSettings(CancellationToken ct)
        => Ok(await _attendance.GetSettingsAsync(ct));

    [HttpPut("settings")]
    [RequiresFeature("attendance")]
    public async Task<IActionResult> UpdateHrSettings([FromBody] HrSettingsDto input, CancellationToken ct)
        => (await _attendance.UpdateSettingsAsync(input, ct)).ToOk();

    // ---- Leave ----
    [HttpGet("leave")]
    [RequiresFeature("attendance")]
    public async Task<IActionResult> ListLeave([FromQuery] int? year = null, [FromQuery] Guid? employeeId = null,
        [FromQuery] LeaveStatus? status = null, CancellationToken ct = default)
        => Ok(await _leave.ListAsync(year, employeeId, status, ct));

    // Own leave — any signed-in member (resolves their own employee; no HQ gate).
    [HttpGet("leave/me")]
    [RequiresFeature("attendance")]
    [AnyMember("the caller's own HR record (attendance, leave, payslips, targets)")]
    public async Task<IActionResult> MyLeave([FromQuery] int? year = null, CancellationToken ct = default)
        => Ok(await _leave.MineAsync(year, ct));

    // Self-service leave application — any signed-in member may call (no HQ gate).
    [HttpPost("leave/me")]
    [RequiresFeature("attendance")]
    [AnyMember("the caller's own HR record (attendance, leave, payslips, targets)")]
    public async Task<IActionResult> ApplyForMyLeave([FromBody] CreateMyLeaveRequest input,
        CancellationToken ct)
        => (await _leave.CreateMineAsync(input, ct)).ToOk();

    /// <summary>
    /// An omitted year is passed on as null, and the service decides which year that means.
    /// </summary>
    [HttpGet("leave/balances")]
    [RequiresFeature("attendance")]
    public async Task<IActionResult> LeaveBalances([FromQuery] int? year = null, CancellationToken ct = default)
        => Ok(await _leave.BalancesAsync(year, ct));

    /// <summary>
    /// The HR-side counterpart of the leave/me POST: it takes CreateLeaveRequest, unlike the
    /// self-service CreateMyLeaveRequest body.
    /// </summary>
    [HttpPost("leave")]
    [RequiresFeature("attendance")]
    public async Task<IActionResult> CreateLeave([FromBody] CreateLeaveRequest input, CancellationToken ct)
        => (await _leave.CreateAsync(input, ct)).ToOk();

    /// <summary>
    /// Decide and cancel both target a leave request by id; decide returns its result through ToOk,
    /// while cancel answers through ToNoContent.
    /// </summary>
    [HttpPost("leave/{id:guid}/decide")]
    [RequiresFeature("attendance")]
    public async Task<IActionResult> DecideLeave(Guid id, [FromBody] DecideLeaveRequest input,
        CancellationToken ct)
        => (await _leave.DecideAsync(id, input, ct)).ToOk();

    [HttpPost("leave/{id:guid}/cancel")]
    [RequiresFeature("attendance")]
    public async Task<IActionResult> CancelLeave(Guid id, CancellationToken ct)
        => (await _leave.CancelAsync(id, ct)).ToNoContent();

    // ---- Sales targets ----
    // Managing targets + progress (which counts the cashier's sales) is restricted.
    [HttpGet("sales-targets")]
    [RequiresFeature("sales_targets")]
    public async Task<IActionResult> ListSalesTargets([FromQuery] Guid? employeeId = null,
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
    {
        // Today is taken in UTC, so close to midnight it can differ from the local calendar day.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        // Missing bounds default to the current month so far. For example, on day 17 with no query
        // values the window runs from day 1 to day 17 of that month. If only from is given, to
        // still falls back to today.
        return Ok(await _targets.ListAsync(employeeId, from ?? new DateOnly(today.Year, today.Month, 1), to ?? today, ct));
    }

    // Own goal + progress — any signed-in member (cashiers track their
    // monthly POS target). Needs a linked employee (403 `employee.not_linked` otherwise).
    [HttpGet("sales-targets/me")]
    [RequiresFeature("sales_targets")]
    [AnyMember("the caller's own HR record (attendance, leave, payslips, targets)")]
    public async Task<IActionResult> MySalesTargets(CancellationToken ct)
        => Ok(await _targets.MineAsync(_user.UserId, DateOnly.FromDateTime(DateTime.UtcNow), ct));

    /// <summary>
    /// One POST route covers both new and existing targets; the choice between them rests with
    /// UpsertAsync.
    /// </summary>
    [HttpPost("sales-targets")]
    [RequiresFeature("sales_targets")]
    public async Task<IActionResult> UpsertSalesTarget([FromBody] UpsertSalesTarget input, CancellationToken ct)
        => (await _targets.UpsertAsync(input, ct)).ToOk();

    /// <summary>
    /// Deletion uses ToNoContent, so a success carries no body, matching the other Delete handlers
    /// here.
    /// </summary>
    [HttpDelete("sales-targets/{id:guid}")]
    public async Task<IActionResult> DeleteSalesTarget(Guid id, CancellationToken ct)
        => (await _targets.DeleteAsync(id, ct)).ToNoContent();

    // ---- Fixed monthly salaries ----
    [HttpGet("pay")]
    public async Task<IActionResult> ListEmployeePay([FromQuery] Guid? employeeId = null,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] string? search = null,
        CancellationToken ct = default)
    {
        // Same paging setup as ListEmployees. The optional employeeId narrows the list separately
        // from the free-text search.
        var request = new PageRequest(page, pageSize, search, null, null, null, null, null, null);
        return Ok(await _employeePay.ListAsync(request, employeeId, ct));
    }

    /// <summary>
    /// With no employeeId the summary is asked for with null, and the service decides what an
    /// unfiltered summary covers.
    /// </summary>
    [HttpGet("pay/summary")]
    public async Task<IActionResult> EmployeePaySummary([FromQuery] Guid? employeeId = null,
        CancellationToken ct = default)
        => Ok(await _employeePay.SummaryAsync(employeeId, ct));

    /// <summary>
    /// Fixed monthly salary entries are only created or deleted here; this controller has no update
    /// route for them.
    /// </summary>
    [HttpPost("pay")]
    public async Task<IActionResult> CreateEmployeePay([FromBody] CreateEmployeePay input, CancellationToken ct)
        => (await _employeePay.CreateAsync(input, ct)).ToOk();

    [HttpDelete("pay/{id:guid}")]
    public async Task<IActionResult> DeleteEmployeePay(Guid id, CancellationToken ct)
        => (await _employeePay.DeleteAsync(id, ct)).ToNoContent();

    // ---- Wages ----
    [HttpGet("work")]
    public async Task<IActionResult> ListWork([FromQuery] DateOnly from, [FromQuery] DateOnly to,
        [FromQuery] Guid? employeeId = null, CancellationToken ct = default)
        => Ok(await _work.ListAsync(from, to, employeeId, ct));

    /// <summary>
    /// Wage work entries are listed by a required from/to window and can be created, updated and
    /// deleted by id.
    /// </summary>
    [HttpPost("work")]
    public async Task<IActionResult> CreateWork([FromBody] CreateWorkEntry input, CancellationToken ct)
        => (await _work.CreateAsync(input, ct)).ToOk();

    /// <summary>
    /// The id comes from the route and the changes from the body, and both are handed to
    /// UpdateAsync together.
    /// </summary>
    [HttpPut("work/{id:guid}")]
    public async Task<IActionResult> UpdateWork(Guid id, [FromBody] UpdateWorkEntry input, CancellationToken ct)
        => (await _work.UpdateAsync(id, input, ct)).ToOk();

    [HttpDelete("work/{id:guid}")]
    public async Task<IActionResult> DeleteWork(Guid id, CancellationToken ct)
        => (await _work.DeleteAsync(id, ct)).ToNoContent();

    // ---- Payroll ----
    [HttpGet("payroll")]
    public async Task<IActionResult> ListPayroll(CancellationToken ct)
        => Ok(await _payroll.ListAsync(ct));

    /// <summary>
    /// The guid constraint keeps literal segments such as deductions from binding to this route as
    /// a payroll id.
    /// </summary>
    [HttpGet("payroll/{id:guid}")]
    public async Task<IActionResult> GetPayroll(Guid id, CancellationToken ct)
        => (await _payroll.GetAsync(id, ct)).ToOk();

    /// <summary>
    /// Begins the payroll sequence. The {id} routes below (post, payslip lines, pay) address a
    /// payroll by id.
    /// </summary>
    [HttpPost("payroll/run")]
    public async Task<IActionResult> RunPayroll([FromBody] RunPayroll input, CancellationToken ct)
        => (await _payroll.RunAsync(input, ct)).ToOk();

    /// <summary>
    /// Posting has its own route and takes no body; the id alone selects the payroll.
    /// </summary>
    [HttpPost("payroll/{id:guid}/post")]
    public async Task<IActionResult> PostPayroll(Guid id, CancellationToken ct)
        => (await _payroll.PostAsync(id, ct)).ToOk();

    /// <summary>
    /// The full id chain (payroll, payslip, and for removal the line) goes to the service
    /// unchanged, with the line content in the body.
    /// </summary>
    [HttpPost("payroll/{id:guid}/payslips/{payslipId:guid}/lines")]
    public async Task<IActionResult> AddPayslipLine(Guid id, Guid payslipId, [FromBody] AddPayslipLine input,
        CancellationToken ct)
        => (await _payroll.AddLineAsync(id, payslipId, input, ct)).ToOk();

    /// <summary>
    /// Unlike the Delete handlers, removal answers through ToOk, so callers get the service's
    /// result back instead of an empty reply.
    /// </summary>
    [HttpDelete("payroll/{id:guid}/payslips/{payslipId:guid}/lines/{lineId:guid}")]
    public async Task<IActionResult> RemovePayslipLine(Guid id, Guid payslipId, Guid lineId, CancellationToken ct)
        => (await _payroll.RemoveLineAsync(id, payslipId, lineId, ct)).ToOk();

    // Self-service payslips — any signed-in member reads OWN payslips (resolved via the
    // employee link; a staff without one gets an empty list).
    [HttpGet("payroll/payslips/me")]
    [AnyMember("the caller's own HR record (attendance, leave, payslips, targets)")]
    public async Task<IActionResult> MyPayslips(CancellationToken ct)
        => Ok(await _payroll.MyPayslipsAsync(ct));

    // ---- Deductions / advance pool ----
    [HttpGet("payroll/deductions")]
    public async Task<IActionResult> PayrollDeductions(CancellationToken ct)
        => Ok(await _payroll.DeductionsAsync(ct));

    /// <summary>
    /// Settlement works on the payroll deductions listed by the GET above and takes its details
    /// from the SettlePayrollDeductions body.
    /// </summary>
    [HttpPost("payroll/deductions/settle")]
    public async Task<IActionResult> SettlePayrollDeductions([FromBody] SettlePayrollDeductions input,
        CancellationToken ct)
        => (await _payroll.SettleDeductionsAsync(input, ct)).ToOk();

    // Pay a posted run—the only step that touches cash, and it needs a cashbox account.
    [HttpPost("payroll/{id:guid}/pay")]
    public async Task<IActionResult> PayPayroll(Guid id, [FromBody] PayPayroll input, CancellationToken ct)
        => (await _payroll.PayAsync(id, input, ct)).ToOk();
}
