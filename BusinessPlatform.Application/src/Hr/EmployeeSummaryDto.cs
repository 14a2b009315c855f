/*
 * Immutable summary holding an employee count, an active count and a monthly base amount.
 */
namespace BusinessPlatform.Application.Hr;

public sealed record EmployeeSummaryDto(int Count, int ActiveCount, decimal MonthlyBase);
