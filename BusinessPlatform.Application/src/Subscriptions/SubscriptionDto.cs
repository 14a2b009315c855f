/*
 * Immutable subscription record pairing plan identity with billing cycle, status, and nullable
 * trial-end, period-end and cancellation times.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

public sealed record SubscriptionDto(Guid Id, Guid OwnerUserId, Guid PlanId, string PlanCode, string PlanName, BillingCycle BillingCycle, SubscriptionStatus Status, DateTimeOffset? TrialEndUtc, DateTimeOffset? CurrentPeriodEndUtc, DateTimeOffset? CancelledAtUtc);
