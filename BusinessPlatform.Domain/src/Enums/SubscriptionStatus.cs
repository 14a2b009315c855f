/*
 * Lists a subscription's possible states, each with a fixed explicit numeric value.
 */
namespace BusinessPlatform.Domain.Enums;

public enum SubscriptionStatus
{
    Trialing = 0,
    PendingPayment = 1,
    Active = 2,
    PastDue = 3,
    Expired = 4,
    Cancelled = 5,
    Suspended = 6
}
