namespace BusinessPlatform.Application.Reports;

/// <summary>Per-category roll-up of sale lines.</summary>
public sealed record DayEndCategoryRow(Guid? CategoryId, string Name, int Lines, decimal Qty, decimal Amount);

/// <summary>Per-product roll-up of sale lines.</summary>
public sealed record DayEndProductRow(Guid ProductId, string Name, decimal Qty, decimal Amount);

/// <summary>Takings by payment method.</summary>
public sealed record DayEndMethodRow(string Method, decimal Amount);

/// <summary>Customer-due movement: collections, advance receipts and payments.</summary>
public sealed record DayEndDues(int CollectedCount, decimal Collected,
    int AdvanceCount, decimal Advance,
    int PaidCount, decimal Paid);

/// <summary>Purchasing activity for the day.</summary>
public sealed record DayEndPurchases(int Bills, decimal Total, decimal PaidOnBills, decimal DueTaken,
    int Returns, decimal ReturnAmount);

/// <summary>Non-sale cashbook flows (expenses and income) by category.</summary>
public sealed record DayEndCashbook(decimal Expense, decimal Income,
    IReadOnlyList<DayEndCategoryAmount> ExpenseByCategory,
    IReadOnlyList<DayEndCategoryAmount> IncomeByCategory);
