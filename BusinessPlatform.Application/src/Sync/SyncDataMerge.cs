/*
 * Two immutable positional records carry payment and cashbook entry data, and each compares equal
 * by value across all its fields.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Sync;

/// <summary>
/// PartyId and ClientRef are nullable, so a payment may have no party.
/// </summary>
public sealed record SyncPayment(
    Guid Id, string Number, PaymentDirection Direction, Guid? PartyId, Guid FinancialAccountId,
    PaymentMethod Method, DateOnly Date, decimal Amount, string Note, DocumentStatus Status,
    Guid? ClientRef, DateTimeOffset CreatedAtUtc);

/// <summary>
/// Unlike a payment, a cashbook entry needs a CategoryId and has a Kind instead of a Direction and
/// Method.
/// </summary>
public sealed record SyncCashbookEntry(
    Guid Id, string Number, CashbookKind Kind, Guid CategoryId, Guid FinancialAccountId,
    Guid? PartyId, DateOnly Date, decimal Amount, string Note, DocumentStatus Status,
    Guid? ClientRef, DateTimeOffset CreatedAtUtc);
