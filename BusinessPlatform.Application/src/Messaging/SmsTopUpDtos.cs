/*
 * Immutable records carry SMS credit top-up data: a submission, an order with pricing and review
 * status, and an activation.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Holds only payment details, with no price, status or owner.
/// </summary>
public sealed record SubmitSmsTopUp(
    int Credits,
    string SenderMsisdn,
    string TrxId,
    string? ScreenshotUrl = null,
    string? Note = null);

/// <summary>
/// Owner name, email and business names default to null and may be omitted.
/// </summary>
public sealed record SmsTopUpOrderDto(
    Guid Id,
    Guid OwnerUserId,
    int Credits,
    decimal RatePerSms,
    decimal Amount,
    string CurrencyCode,
    string SenderMsisdn,
    string TrxId,
    string? ScreenshotUrl,
    string? Note,
    PaymentVerificationStatus Status,
    DateTimeOffset SubmittedAtUtc,
    DateTimeOffset? ReviewedAtUtc,
    string? RejectionReason,
    string? OwnerName = null,
    string? OwnerEmail = null,
    string? BusinessNames = null);

/// <summary>
/// Amount is nullable here, unlike in the order record.
/// </summary>
public sealed record ActivateSmsTopUp(
    Guid RequestId,
    Guid AccountId,
    int Credits,
    decimal? Amount,
    string Method,
    string? TrxId = null,
    string? SenderMsisdn = null,
    string? Note = null);
