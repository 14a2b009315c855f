using BusinessPlatform.Domain.Purchases;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// One purchase's contribution to an FX settlement.
/// </summary>
internal sealed record FxSettle(
    Purchase Purchase,
    string Currency,
    decimal Foreign,
    decimal Rate,
    decimal Paid,
    decimal Cleared,
    decimal Diff,
    decimal MarginUsed,
    Guid? LoanLedgerAccountId,
    decimal AccountOut);
