namespace BusinessPlatform.Application.Capital;

/// <summary>Change one owner-equity row's date, amount, till or note.</summary>
public sealed record UpdateOwnerEquity(DateOnly Date, decimal Amount, Guid? FinancialAccountId, string? Note);
