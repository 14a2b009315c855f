/*
 * Immutable records that carry payroll data: a run summary for lists, a full payslip with its
 * lines and employee details, and a shorter payslip row with no lines or employee fields.
 */
namespace BusinessPlatform.Application.Hr;

public sealed record PayrollRunListItem(
    Guid Id, string Number, int PeriodYear, int PeriodMonth,
    Domain.Enums.PayrollStatus Status, decimal TotalNet);

/// <summary>
/// Gross, Deduction and Net are all stored values, so this record does not check that Net equals
/// Gross minus Deduction.
/// </summary>
public sealed record MyPayslipDto(
    Guid Id, Guid RunId, string RunNumber,
    int PeriodYear, int PeriodMonth,
    Domain.Enums.PayrollStatus Status,
    DateOnly? PaidDate,
    decimal Gross, decimal Deduction, decimal Net,
    IReadOnlyList<PayslipLineDto> Lines,
    string EmployeeName, string? EmployeeCode,
    string? Designation, DateOnly? JoinDate);

public sealed record DossierPayslipDto(
    int PeriodYear, int PeriodMonth, string RunNumber,
    Domain.Enums.PayrollStatus Status, DateOnly? PaidDate,
    decimal Gross, decimal Deduction, decimal Net);
