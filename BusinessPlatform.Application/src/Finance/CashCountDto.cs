/*
 * Holds an incoming cash count and the stored count returned for a financial account.
 */
namespace BusinessPlatform.Application.Finance;

public sealed record RecordCashCount(DateOnly Date, decimal Counted, string? Denominations = null, string? Note = null);
/// <summary>
/// Difference is carried as a stored value and is not computed here.
/// </summary>
public sealed record CashCountDto(Guid Id, Guid FinancialAccountId, DateOnly Date, decimal BookBalance, decimal Counted, decimal Difference, string? Denominations, string? Note, DateTimeOffset CreatedAtUtc, string? CountedBy);
