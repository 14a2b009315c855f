/*
 * Immutable positional record carrying a money-movement correction request; ToAccountId and Reason
 * may be null.
 */
namespace BusinessPlatform.Application.Finance;

public sealed record CorrectMoneyMovement(
    Guid ClientRef,
    Guid FinancialAccountId,
    Guid? ToAccountId,
    DateOnly Date,
    decimal Amount,
    string Remarks,
    string? Reason = null
);
