using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// Headline click + conversion counters for the dashboard stat cards.
/// </summary>
public sealed record AffiliateStatsDto(
    int Clicks30d,
    int TotalClicks,
    int Referrals,
    int ConvertedReferrals,
    int ActiveCustomers,
    decimal ConversionRate);
