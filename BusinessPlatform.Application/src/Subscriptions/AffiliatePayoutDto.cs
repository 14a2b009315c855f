/*
 * Carries one affiliate payout request as an immutable record: amount and currency, destination
 * account, status, timestamps and optional processing notes.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// Positional record, so two instances with equal field values compare equal; only ProcessedAtUtc,
/// TrxId, Note and RejectionReason are nullable.
/// </summary>
public sealed record AffiliatePayoutDto(
    Guid Id,
    Guid AffiliateId,
    string AffiliateName,
    decimal Amount,
    string CurrencyCode,
    PayoutMethod Method,
    string AccountNumber,
    string AccountName,
    string BankName,
    PayoutStatus Status,
    DateTimeOffset RequestedAtUtc,
    DateTimeOffset? ProcessedAtUtc,
    string? TrxId,
    string? Note,
    string? RejectionReason);
