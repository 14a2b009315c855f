/*
 * Immutable input records for affiliates: full upsert data, payout-account-only changes, and
 * status changes with an optional reason.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// Status and Code default to null when omitted, and the commission and payout amounts are nullable
/// too.
/// </summary>
public sealed record UpsertAffiliateInput(
    string Name,
    string Email,
    string? Phone,
    string? Note,
    decimal? CommissionPercent,
    bool? RecurringCommission,
    decimal? MinPayoutAmount,
    decimal? RecurringCommissionPercent,
    PayoutMethod PayoutMethod,
    string? PayoutAccountNumber,
    string? PayoutAccountName,
    string? PayoutBankName,
    AffiliateStatus? Status = null,
    string? Code = null);

/// <summary>
/// Holds the same four payout fields as UpsertAffiliateInput and no other affiliate data.
/// </summary>
public sealed record UpdatePayoutAccountInput(
    PayoutMethod PayoutMethod,
    string? PayoutAccountNumber,
    string? PayoutAccountName,
    string? PayoutBankName);

public sealed record AffiliateStatusInput(
    AffiliateStatus Status,
    string? Reason);
