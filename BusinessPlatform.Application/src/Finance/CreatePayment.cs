/*
 * Describes one payment request as an immutable record: direction, account, method, date and
 * amount are required, and the other fifteen values default to null or false.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>
/// Being positional, it lets callers pass optional values by name and derive changed copies with a
/// with-expression.
/// </summary>
public sealed record CreatePayment(
    PaymentDirection Direction,
    Guid FinancialAccountId,
    PaymentMethod Method,
    DateOnly Date,
    decimal Amount,
    Guid? PartyId = null,
    string? Reference = null,
    string? Note = null,
    IReadOnlyList<PaymentAllocationInput>? Allocations = null,
    Guid? ClientRef = null,
    Common.OwnerTopUp? OwnerTopUp = null,
    bool IsReplay = false,
    Guid? JobId = null,
    string? ChequeNo = null,
    string? ChequeBank = null,
    DateOnly? ChequeDate = null,
    decimal? ForeignAmount = null,
    decimal? ExchangeRate = null,
    Guid? DadonLotId = null,
    bool ConfirmRate = false);
