using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Hr;

// Payroll run DTOs
/// <summary>A single payslip component line (earning or deduction) for a payroll run.</summary>
public sealed record PayslipLineDto(
    string ComponentName,
    SalaryComponentType Type,
    decimal Amount,
    Guid Id = default);

/// <summary>An employee's payslip within a payroll run with totals and component breakdown.</summary>
public sealed record PayslipDto(
    Guid Id,
    Guid EmployeeId,
    string EmployeeName,
    decimal Gross,
    decimal Deduction,
    decimal Net,
    IReadOnlyList<PayslipLineDto> Lines,
    string? EmployeeCode = null,
    string? Designation = null,
    DateOnly? JoinDate = null);

/// <summary>Request to add a component line to a payslip (fixed amount or percentage of base salary).</summary>
public sealed record AddPayslipLine(
    string Name,
    SalaryComponentType Type,
    decimal Amount,
    bool IsPercentageOfBase = false);

/// <summary>Complete payroll run with all payslips and run-level totals.</summary>
public sealed record PayrollRunDto(
    Guid Id,
    string Number,
    int PeriodYear,
    int PeriodMonth,
    PayrollStatus Status,
    decimal TotalGross,
    decimal TotalDeduction,
    decimal TotalNet,
    DateOnly? PaidDate,
    IReadOnlyList<PayslipDto> Payslips);
