namespace BusinessPlatform.Application.Reports;

/// <summary>
/// Branch performance over a date range: one row per branch plus the totals across all branches.
/// </summary>
public sealed record BranchPerformanceReport(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<BranchPerformanceRow> Rows,
    int TotalBills,
    decimal TotalRevenue,
    decimal TotalReturns,
    decimal TotalCogs,
    decimal TotalProfit,
    decimal TotalExpenses,
    decimal TotalNetProfit,
    decimal TotalOtherIncome = 0m);
