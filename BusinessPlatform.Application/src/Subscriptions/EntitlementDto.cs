/*
 * Immutable record of subscription entitlement: plan, status and dates, limits beside current
 * counts, precomputed can-add flags, and features.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// Omitted trailing arguments default to zero included SMS, one branch, counter and warehouse, and
/// no lifetime data.
/// </summary>
public sealed record EntitlementDto(
    bool HasSubscription,
    Guid? PlanId,
    string? PlanCode,
    string? PlanName,
    SubscriptionStatus Status,
    bool IsTrialing,
    bool IsActiveAccess,
    DateTimeOffset? TrialEndUtc,
    DateTimeOffset? CurrentPeriodEndUtc,
    int? DaysRemaining,
    int MaxBusinesses,
    int MaxUsers,
    int MaxDevices,
    int BusinessCount,
    int UserCount,
    bool CanAddBusiness,
    bool CanAddUser,
    IReadOnlyList<string> Features,
    int SmsIncludedMonthly = 0,
    int MaxBranches = 1,
    int MaxCounters = 1,
    int MaxWarehouses = 1,
    LifetimeAccessDto? Lifetime = null);
