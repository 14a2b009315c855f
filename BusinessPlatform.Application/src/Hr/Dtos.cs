/*
 * Immutable records carry HR data: one employee's leave totals and requests for a single year,
 * salary component inputs, and the fields needed to create an employee.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Hr;

public sealed record MyLeaveDto(
    bool IsEmployee, string? EmployeeName, int LeaveYear,
    decimal Entitlement, decimal Taken, decimal Pending, decimal Remaining,
    IReadOnlyList<LeaveRequestDto> Requests);

public sealed record SalaryComponentInput(string Name, SalaryComponentType Type, decimal Amount, bool IsPercentageOfBase = false);

/// <summary>
/// The first eight values are required; components, user and branch links and the leave allowance
/// default to null, and PayType defaults to Monthly.
/// </summary>
public sealed record CreateEmployee(string FullName, string Code, string? Designation, string? Phone, string? Email,
    DateOnly? JoinDate, decimal BaseSalary, Guid? DisbursementAccountId,
    IReadOnlyList<SalaryComponentInput>? Components = null, Guid? AegisUserId = null,
    decimal? AnnualLeaveDays = null, Guid? BranchId = null,
    PayType PayType = PayType.Monthly);
