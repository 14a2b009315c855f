/*
 * Holds one employee's yearly dossier: attendance, leave balance and requests, payslips, and
 * year-to-date and monthly gross, deduction and net totals.
 */
namespace BusinessPlatform.Application.Hr;

public sealed record EmployeeDossierDto(int Year, EmployeeDto Employee, DateOnly PeriodFrom, DateOnly PeriodTo, AttendanceSummaryRow Attendance,
    LeaveBalanceRow Leave, IReadOnlyList<LeaveRequestDto> LeaveRequests, IReadOnlyList<DossierPayslipDto> Payslips,
    decimal YtdGross, decimal YtdDeductions, decimal YtdNet, decimal MonthlyGross, decimal MonthlyDeductions, decimal MonthlyNet);
