using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>Platform-admin operations across every account's subscription.</summary>
public interface IPlatformAdminService
{
    /// <summary>
    /// Fleet-wide headline figures for the admin landing page.
    /// </summary>
    Task<PlatformOverviewDto> GetOverviewAsync(CancellationToken ct);
    /// <summary>The mix of subscriptions by plan and status; deleted accounts are left out.</summary>
    Task<PlatformTrendDto> GetTrendAsync(bool weekly, int periods, CancellationToken ct);
    /// <summary>
    /// Counts broken down by acquisition channel.
    /// </summary>
    Task<ChannelStatsDto> GetChannelStatsAsync(CancellationToken ct);

    /// <summary>Account creations vs first activations; asking for a number backfills it from history.</summary>
    Task<ActivationFunnelDto> GetActivationFunnelAsync(int days, CancellationToken ct);

    /// <summary>The states most tenants are not in — past_due, suspended, trialing — with a way to act
    /// on the detail each row links to.</summary>
    Task<PlatformHealthDto> GetHealthAsync(CancellationToken ct);

    /// <summary>Confirmed income by month from both revenue sources — platform income only, the amounts
    /// businesses collect never appear; zeros included so a quiet month is on the chart.</summary>
    Task<IReadOnlyList<RevenuePointDto>> GetRevenueAsync(int months, CancellationToken ct);

    /// <summary>
    /// Paged and filtered across every account's subscription.
    /// </summary>
    Task<PagedResult<AdminSubscriptionDto>> ListSubscriptionsAsync(AdminSubscriptionFilter filter, PageRequest page, CancellationToken ct);
    /// <summary>One account's subscription, history and payments; deleted accounts are hidden.</summary>
    Task<AdminSubscriptionDetailDto> GetSubscriptionAsync(Guid ownerUserId, CancellationToken ct);

    /// <summary>Suspend an account's subscription; the reason is recorded, not on the row.</summary>
    Task<Result<AdminSubscriptionDto>> SuspendAsync(Guid ownerUserId, string? reason, Guid actorUserId, CancellationToken ct);

    /// <summary>Put a suspended subscription back to its right trial or term state.</summary>
    Task<Result<AdminSubscriptionDto>> ResumeAsync(Guid ownerUserId, Guid actorUserId, CancellationToken ct);

    /// <summary>Lengthens the term — of a trial or a paid tenancy, from its current end date — without
    /// changing the plan; the public expiry reports the new end date on the next sync.</summary>
    Task<Result<AdminSubscriptionDto>> AddFreeMonthsAsync(Guid ownerUserId, int months, Guid actorUserId, CancellationToken ct);

    /// <summary>The price a move to that plan would do today — without sending it anywhere.</summary>
    Task<Result<ProrationPreviewDto>> PreviewMigrationAsync(Guid ownerUserId, Guid planId, BillingCycle cycle, CancellationToken ct);

    /// <summary>Move an account between decided plans for an agreed fee, with the migration recorded.
    /// When the fee is due now and the reason is corporate, the charge is recorded as confirmed and
    /// linked to the migration rather than sitting open as something to collect.</summary>
    Task<Result<AdminSubscriptionDto>> ChangePlanAsync(Guid ownerUserId, ChangePlanInput input, Guid actorUserId, CancellationToken ct);

    /// <summary>Give an account a plan for a period without any payment record behind it.</summary>
    Task<Result<AdminSubscriptionDto>> GrantAsync(Guid ownerUserId, GrantSubscriptionInput input, Guid actorUserId, CancellationToken ct);

    /// <summary>Push a notice to one account or every account on the platform, and keep it on record.</summary>
    Task<Result<Notifications.AnnouncementResult>> BroadcastAsync(Notifications.SendAnnouncement input, Guid? targetUserId, Guid sentByUserId, CancellationToken ct);

    /// <summary>
    /// The newest announcements, at most take of them.
    /// </summary>
    Task<IReadOnlyList<Notifications.AnnouncementSummaryDto>> ListAnnouncementsAsync(int take, CancellationToken ct);
}
