namespace BusinessPlatform.Application.Accounting;

/// <summary>
/// Records a VAT payment against its period. <c>Date</c> is when it was actually paid.
/// </summary>
public sealed record PayVat(
    int PeriodYear,
    int PeriodMonth,
    DateOnly Date,
    decimal Amount,
    Guid? FinancialAccountId,
    string? ChallanNo = null,
    string? Note = null,
    bool LockBooks = false,
    Guid? ClientRef = null);
