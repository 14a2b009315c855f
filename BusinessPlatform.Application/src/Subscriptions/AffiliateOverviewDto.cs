/*
 * Immutable records hold affiliate program figures: one summary of counts and money totals with a
 * single currency code field, plus a leaderboard list of per-affiliate rows.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>Affiliate program counts + money totals.</summary>
public sealed record AffiliateOverviewDto(
    int TotalAffiliates,
    int ActiveAffiliates,
    int PendingApplications,
    int Referrals,
    int ConvertedReferrals,
    decimal ConversionRate,
    decimal RevenueFromAffiliates,
    decimal CommissionAccrued,
    decimal CommissionOutstanding,
    decimal CommissionPaid,
    int PendingPayouts,
    decimal PendingPayoutAmount,
    string CurrencyCode,
    IReadOnlyList<AffiliateLeaderRowDto> TopAffiliates);

/// <summary>
/// One leaderboard entry in TopAffiliates, keyed by AffiliateId, with referral counts and two money
/// amounts.
/// </summary>
public sealed record AffiliateLeaderRowDto(
    Guid AffiliateId,
    string Name,
    int Referrals,
    int Converted,
    decimal RevenueDriven,
    decimal Earned);
