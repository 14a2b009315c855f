/*
 * Immutable records carry employee data: an update request whose trailing optional fields default
 * to null so callers can omit them, and read-side DTOs describing an employee together with its
 * salary components.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Hr;

public sealed record UpdateEmployee(
    string FullName,
    string Designation,
    string Phone,
    string Email,
    decimal BaseSalary,
    bool IsActive,
    IReadOnlyList<SalaryComponentInput>? Components = null,
    Guid? AegisUserId = null,
    decimal? AnnualLeaveDays = null,
    Guid? BranchId = null,
    DateOnly? LeftOn = null,
    PayType? PayType = null);
public sealed record SalaryComponentDto(string Name, SalaryComponentType Type, decimal Amount, bool IsPercentageOfBase);
/// <summary>
/// Unlike UpdateEmployee, PayType here is non-nullable and defaults to Monthly when a caller omits
/// it.
/// </summary>
public sealed record EmployeeDto(Guid Id, string Code, string FullName, string Designation, string Phone, string Email, DateOnly? JoinDate, decimal BaseSalary, bool IsActive, IReadOnlyList<SalaryComponentDto> Components, Guid? AegisUserId = null, decimal? AnnualLeaveDays = null, Guid? BranchId = null, DateOnly? LeftOn = null, PayType PayType = PayType.Monthly);
