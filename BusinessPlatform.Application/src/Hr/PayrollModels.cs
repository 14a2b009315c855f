/*
 * Immutable records carry payroll data: work entries with their rate and amount, requests to run a
 * monthly payroll, pay it from a financial account or settle held deductions, and a summary of
 * deductions held.
 */
namespace BusinessPlatform.Application.Hr;

public sealed record WorkEntryDto(Guid Id,
    Guid EmployeeId,
    string EmployeeName,
    DateOnly Date,
    decimal Quantity,
    string Note,
    Guid? PayslipId,
    bool Locked,
    decimal Rate,
    decimal Amount);

public sealed record RunPayroll(int Year, int Month);

public sealed record PayPayroll(Guid FinancialAccountId, DateOnly Date);

public sealed record SettlePayrollDeductions(decimal Amount, bool KeptByBusiness,
    Guid? FinancialAccountId, DateOnly Date, string Note, Guid ClientRef);

public sealed record PayrollDeductionSettlementDto(DateOnly Date, decimal Amount, bool KeptByBusiness, string Note);

/// <summary>
/// Held is one total; Recent gives individual settlements in a read-only list.
/// </summary>
public sealed record PayrollDeductionsDto(decimal Held, IReadOnlyList<PayrollDeductionSettlementDto> Recent);
