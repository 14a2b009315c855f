/*
 * Declares immutable positional records that carry admin input for listing, suspending, changing
 * and granting subscriptions; they hold data only.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Application.Billing;

namespace BusinessPlatform.Application.Subscriptions;

public sealed record AdminSubscriptionFilter(
    string? Search,
    SubscriptionStatus? Status,
    Guid? PlanId,
    bool Demo = false);

public sealed record SuspendSubscriptionInput(string? Reason);

public sealed record ChangePlanInput(
    Guid PlanId,
    BillingCycle BillingCycle,
    bool ApplyCredit,
    string? Note);

/// <summary>
/// BillingCycle defaults to the enum's zero value, AssignOwnerRole to true and every other optional
/// member to null, so a caller can construct this with just a plan id.
/// </summary>
public sealed record GrantSubscriptionInput(
    Guid? PlanId,
    BillingCycle BillingCycle = default,
    int? TrialDays = null,
    bool AssignOwnerRole = true,
    OfflinePaymentInput? Payment = null,
    int? TermMonths = null,
    int? MaxDevices = null,
    int? DesktopDevices = null,
    int? MobileDevices = null);
