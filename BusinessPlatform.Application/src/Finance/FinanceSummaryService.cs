namespace BusinessPlatform.Application.Finance;

/// <summary>Per-kind totals on a movement day.</summary>
public sealed record DayLine(string Kind, decimal Amount, int Count);

/// <summary>The credit-sale and due-only-return counters for a movement day.</summary>
public sealed record DayInfo(decimal CreditSalesAmount, int CreditSalesCount,
                             decimal DueOnlyReturnsAmount, int DueOnlyReturnsCount);
