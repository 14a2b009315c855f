namespace BusinessPlatform.Application.Purchases;

/// <summary>
/// Retires part or all of a Purchase's standing Letter of Credit: pays down the LC liability
/// by the given foreign amount at the given Rate. Optionally draws on the LC loan account.
/// </summary>
public sealed record RetireLc(
    DateOnly Date,
    Guid PurchaseId,
    decimal ForeignAmount,
    decimal Rate,
    Guid? LoanAccountId = null,
    string? Note = null,
    Guid? ClientRef = null,
    bool ConfirmRate = false);
