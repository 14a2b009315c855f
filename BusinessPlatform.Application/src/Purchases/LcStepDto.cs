/*
 * Holds one dated step as an immutable record, with kind and amounts; foreign amount, rate,
 * purchase and payment links are nullable, and cancellation state sits beside whether cancelling
 * is allowed.
 */
using BusinessPlatform.Domain.Purchases;

namespace BusinessPlatform.Application.Purchases;

public sealed record LcStepDto(
    Guid Id,
    string Number,
    LcStepKind Kind,
    DateOnly Date,
    decimal Amount,
    decimal? ForeignAmount,
    decimal? ExchangeRate,
    decimal FxDifference,
    Guid? PurchaseId,
    string? PurchaseNumber,
    Guid? PaymentId,
    decimal MarginUsed,
    string? Note,
    bool IsCancelled,
    bool CanCancel);
