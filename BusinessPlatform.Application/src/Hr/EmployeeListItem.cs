/*
 * Immutable list row for one employee; the sign-in flag, branch and pay type are optional,
 * defaulting to false, null and the enum's zero value.
 */
namespace BusinessPlatform.Application.Hr;

using BusinessPlatform.Domain.Enums;

public sealed record EmployeeListItem(
    Guid Id,
    string Code,
    string FullName,
    string Designation,
    decimal BaseSalary,
    bool IsActive,
    bool SignsIn = false,
    Guid? BranchId = null,
    PayType PayType = default);
