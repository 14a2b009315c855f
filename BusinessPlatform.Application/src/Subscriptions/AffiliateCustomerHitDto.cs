using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>A user whose signup code referenced an affiliate.</summary>
public sealed record AffiliateCustomerHitDto(
    Guid UserId, string Email, string Name, string? BusinessName,
    SubscriptionStatus? SubscriptionStatus, string? PlanName, decimal PaidTotal, int PaymentCount,
    Guid? AttributedAffiliateId, string? AttributedTo, bool ProgrammeHidden);
