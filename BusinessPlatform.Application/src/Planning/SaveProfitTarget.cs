namespace BusinessPlatform.Application.Planning;

/// <summary>
/// The monthly planner's confirmed target and (optional) planning inputs.
/// </summary>
public sealed record SaveProfitTarget(
    decimal TargetProfit,
    decimal? ExpenseEstimate,
    decimal? MarginPercent,
    IReadOnlyList<int> ClosedDays,
    string? Note);
