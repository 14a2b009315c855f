using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Admin-triggered owner-outreach, mirroring the Egg's "Send e-mail" button
/// on the admin businessesInfo screen + its scheduled-job segment lists.
/// Every recipient is resolved server-side — never from a caller-supplied
/// email, tenant id, role id, or plan id.
/// </summary>
public interface IPlatformOutreachService
{
    /// <summary>Counts only — no PII, no token. Cheap enough to back a real
    /// page load without paging.</summary>
    Task<IReadOnlyList<OutreachSegmentDto>> GetSegmentsAsync(CancellationToken ct);

    /// <summary>The members of one segment, capped at <paramref name="take"/>
    /// so a busy segment can't blow up a page/memory.</summary>
    Task<IReadOnlyList<OutreachRecipientDto>> GetRecipientsAsync(string segment, int take, CancellationToken ct);

    /// <summary>What would be sent for the given selection, WITHOUT sending
    /// — same recipients <see cref="SendAsync"/> would use.</summary>
    Task<Result<OutreachPreviewDto>> PreviewAsync(SendOutreachInput input, CancellationToken ct);

    /// <summary>Enqueue one outreach_logs row + one email_outbox row per
    /// recipient. Nothing is sent synchronously; the dispatcher delivers the
    /// actual messages. <paramref name="actorUserId"/> is the signed-in
    /// admin's UserId, recorded on every queued row.</summary>
    Task<Result<OutreachSendResultDto>> SendAsync(SendOutreachInput input, Guid actorUserId, CancellationToken ct);

    /// <summary>Newest-first, paged, filterable by recipient/segment/status.</summary>
    Task<PagedResult<OutreachLogRowDto>> ListAsync(Guid? recipientUserId, string? segment,
        OutreachStatus? status, PageRequest page, CancellationToken ct);

    /// <summary>Build & queue each automatic lifecycle segment. A scheduled
    /// job's entry point; not called from a web page.</summary>
    Task<int> RunLifecycleAsync(CancellationToken ct);

    /// <summary>The automation switches with their usage, for the outreach
    /// admin page.</summary>
    Task<(OutreachAutomationSwitches Switches, OutreachAutomationUsage Usage)> GetAutomationAsync(CancellationToken ct);

    /// <summary>Update the automation switches.</summary>
    Task<OutreachAutomationSwitches> SaveAutomationAsync(OutreachAutomationInput input, CancellationToken ct);

    /// <summary>Outreach statistics for the admin health page.</summary>
    Task<OutreachStatsDto> GetStatsAsync(CancellationToken ct);

    /// <summary>The welcome segment's held rows — the health page's welcome
    /// waiting list, so a hold shows WHO is waiting.</summary>
    Task<IReadOnlyList<WelcomeQueueRowDto>> WelcomeQueueAsync(CancellationToken ct);
}
