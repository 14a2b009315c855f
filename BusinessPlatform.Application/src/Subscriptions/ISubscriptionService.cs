using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>
/// Owner-facing subscription lifecycle: trial, plan selection and period grants.
/// </summary>
public interface ISubscriptionService
{
    /// <summary>Renewal grant for a new current period: its SMS allowance and reset of the used counter.</summary>
    Task GrantPeriodSmsAsync(Guid subscriptionId, CancellationToken ct);
    /// <summary>
    /// Reads by owner id; pass the id ResolveAccountOwnerAsync returns, not a staff member's.
    /// </summary>
    Task<SubscriptionDto> GetForOwnerAsync(Guid ownerUserId, CancellationToken ct);

    /// <summary>Opens a trial on first entry for an owner with no subscription yet — a no-op afterwards.</summary>
    Task<SubscriptionDto> EnsureTrialAsync(Guid ownerUserId, CancellationToken ct);

    /// <summary>The rule that matters commercially: on a trial the change takes effect now;
    /// on a live subscription it never takes effect until the current period is paid out, because
    /// moving up mid-period would hand out more than was paid for and moving down would refund nothing.</summary>
    Task<Result<SubscriptionDto>> SelectPlanAsync(Guid ownerUserId, SelectPlanInput input, CancellationToken ct);

    /// <summary>The same rule <see cref="SelectPlanAsync"/> applies, without applying it — for showing the
    /// owner what switching would cost before they press anything.</summary>
    Task<Result<ProrationPreviewDto>> PreviewPlanChangeAsync(
        Guid ownerUserId, Guid planId, BillingCycle cycle, CancellationToken ct);
}
