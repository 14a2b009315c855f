namespace BusinessPlatform.Application.Planning;

/// <summary>An expense line — fixed monthly cost or a planned large purchase.</summary>
public sealed record PlanExpenseLineDto(string Name, decimal PerMonth, decimal ThisMonth, bool Recurring);
/// <summary>A recurring cost with its day of month and posting state.</summary>
public sealed record PlanRecurringDto(Guid Id, string Name, decimal Amount, int DayOfMonth, bool AutoPost, bool Posted);
/// <summary>Another branch's month-to-date position for the firm-wide roll-up.</summary>
public sealed record PlanBranchDto(Guid? BranchId, string Name, decimal Sales, decimal NetProfit, decimal? TargetProfit, decimal? ProfitPercent);
/// <summary>Reverse-planning output — what the month must produce to hit the target.</summary>
public sealed record PlanRequirementDto(decimal RequiredSales, decimal RequiredGrossProfit,
    decimal BreakEvenSales, decimal RequiredPerOpenDay, string Problem);
/// <summary>Derived month-to-date actuals.</summary>
public sealed record PlanActualDto(decimal Sales, decimal GrossProfit, decimal OtherIncome,
    decimal Expenses, decimal NetProfit, decimal SalesToday, decimal SalesThroughYesterday,
    decimal? MarginPercent, decimal MissingCost);
