/*
 * Declares a private immutable record, visible only inside PlatformAdminService, that holds one
 * subscription's fields together with its owner's and its plan's fields in a single row.
 */
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class PlatformAdminService : IPlatformAdminService
{
    /// <summary>
    /// Record equality compares all sixteen members; the four nullable timestamps and
    /// SuspensionReason may be null.
    /// </summary>
    private sealed record SubRow(
        Guid SubscriptionId,
        Guid OwnerUserId,
        string Email,
        string Name,
        Guid PlanId,
        string PlanCode,
        string PlanName,
        decimal MrrAmount,
        BillingCycle BillingCycle,
        SubscriptionStatus Status,
        DateTimeOffset? TrialEndUtc,
        DateTimeOffset? CurrentPeriodStartUtc,
        DateTimeOffset? CurrentPeriodEndUtc,
        DateTimeOffset? SuspendedAtUtc,
        string? SuspensionReason,
        DateTimeOffset CreatedAtUtc);
}
