/*
 * Immutable input for recording one pay entry for an employee; the percentage, account, note,
 * client reference and inactive-employee options default to false or null.
 */
namespace BusinessPlatform.Application.Hr;

using BusinessPlatform.Domain.Enums;

public sealed record CreateEmployeePay(
    Guid EmployeeId,
    EmployeePayKind Kind,
    decimal Amount,
    DateOnly Date,
    PayAdjustmentSettlement Settlement,
    bool IsPercentageOfBase = false,
    Guid? FinancialAccountId = null,
    string? Note = null,
    Guid? ClientRef = null,
    bool AllowInactive = false);
