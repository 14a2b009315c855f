/*
 * Immutable records carrying an affiliate's profile and payout settings, a summary that nests that
 * profile with referral counts and money totals, and a payout balance with its currency.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

public sealed record AffiliateDto(
    Guid Id,
    Guid? UserId,
    string Name,
    string Email,
    string? Phone,
    string? Note,
    AffiliateStatus Status,
    string? StatusReason,
    DateTimeOffset? ApprovedAtUtc,
    decimal CommissionPercent,
    bool RecurringCommission,
    decimal? MinPayoutAmount,
    decimal? RecurringCommissionPercent,
    PayoutMethod PayoutMethod,
    string? PayoutAccountNumber,
    string? PayoutAccountName,
    string? PayoutBankName,
    string? PrimaryCode,
    DateTimeOffset CreatedAtUtc);

/// <summary>
/// Claimed is optional and defaults to zero when a caller leaves it out.
/// </summary>
public sealed record AffiliateSummaryDto(
    AffiliateDto Affiliate,
    int Referrals,
    int ConvertedReferrals,
    decimal LifetimeEarnings,
    decimal AvailableBalance,
    decimal PendingEarnings,
    decimal PaidOut,
    int Clicks,
    decimal Claimed = 0m);

/// <summary>
/// MinPayoutAmount is non-nullable here, unlike in AffiliateDto, so whoever builds this record must
/// supply a concrete threshold.
/// </summary>
public sealed record AffiliateBalanceDto(
    decimal Available,
    decimal Pending,
    decimal Withdrawn,
    decimal Lifetime,
    decimal MinPayoutAmount,
    string CurrencyCode);
