/*
 * Immutable payment record with value equality, carrying identity, party, account, amount and
 * status data; later optional fields have defaults, so callers may omit them.
 */
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Finance;

/// <summary>
/// Status is Confirmed unless supplied; Replaces, ReplacedBy and the cheque fields stay null unless
/// given.
/// </summary>
public sealed record PaymentDto(
    Guid Id,
    string Number,
    PaymentDirection Direction,
    Guid? PartyId,
    Guid FinancialAccountId,
    PaymentMethod Method,
    DateOnly Date,
    decimal Amount,
    decimal AllocatedAmount,
    string Reference,
    DateTimeOffset? CreatedAtUtc = null,
    string? PartyName = null,
    string? AccountName = null,
    DocumentStatus Status = DocumentStatus.Confirmed,
    DocumentLink? Replaces = null,
    DocumentLink? ReplacedBy = null,
    string? ChequeNo = null,
    string? ChequeBank = null,
    DateOnly? ChequeDate = null,
    ChequeStatus? ChequeStatus = null);
