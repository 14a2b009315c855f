using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Hr;

/// <summary>One sales target plus its live progress.</summary>
public sealed record SalesTargetDto(
    Guid Id,
    Guid EmployeeId,
    string EmployeeName,
    SalesTargetPeriod Period,
    DateOnly StartDate,
    DateOnly EndDate,
    decimal TargetAmount,
    SalesCommissionMode CommissionMode,
    decimal CommissionPercent,
    bool IsActive,
    string? Note,
    decimal Achieved,
    decimal AchievedPercent,
    decimal Commission,
    int Invoices,
    bool IsCurrent);
