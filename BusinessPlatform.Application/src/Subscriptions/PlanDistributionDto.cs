using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>Per-plan active subscription count + MRR.</summary>
public sealed record PlanDistributionDto(
    Guid PlanId,
    string PlanCode,
    string PlanName,
    int ActiveCount,
    decimal Mrr);

/// <summary>Subscription count grouped by status.</summary>
public sealed record StatusDistributionDto(SubscriptionStatus Status, int Count);
