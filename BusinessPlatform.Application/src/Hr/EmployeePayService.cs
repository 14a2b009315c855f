using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Hr;

/// <summary>One employee pay event as shown in a list.</summary>
public sealed record EmployeePayDto(
    Guid Id,
    string Number,
    Guid EmployeeId,
    string EmployeeName,
    EmployeePayKind Kind,
    DateOnly Date,
    decimal Amount,
    bool IsEarning,
    PayAdjustmentSettlement Settlement,
    Guid? FinancialAccountId,
    string AccountName,
    string Note,
    Guid? PayslipId,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Roll-up of employee pay lines: total paid outright, total awaiting payroll,
/// total of pending deductions, and the number of lines.
/// </summary>
public sealed record EmployeePaySummaryDto(
    decimal PaidOutright,
    decimal AwaitingPayroll,
    decimal DeductionsPending,
    int Count);

/// <summary>Log a quantity of work for an employee on a day.</summary>
public sealed record CreateWorkEntry(Guid EmployeeId, DateOnly Date, decimal Quantity, string? Note = null, Guid? ClientRef = null);

/// <summary>
/// Change the quantity and note of a logged work entry. It carries no employee, date or client
/// reference, so a caller can supply only these two values; the entry being changed has to be
/// identified outside this record.
/// </summary>
public sealed record UpdateWorkEntry(decimal Quantity, string? Note = null);
