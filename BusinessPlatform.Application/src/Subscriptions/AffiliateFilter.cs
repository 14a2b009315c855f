/*
 * Pairs an optional search string with an optional AffiliateStatus for filtering.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

public sealed record AffiliateFilter(string? Search, AffiliateStatus? Status);
