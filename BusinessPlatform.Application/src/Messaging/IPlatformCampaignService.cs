using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Messaging;

/// <summary>
/// Owner-scheduled email campaigns to arbitrary audiences — the layer BELOW
/// <see cref="IPlatformOutreachService"/>'s fixed-lifecycle segments. A campaign
/// resolves a server-side <see cref="AudienceFilter"/> and queues one row per
/// recipient into <c>email_outbox</c>; a scheduled job
/// (<see cref="IPlatformCampaignDispatcher"/>, mirroring
/// <see cref="IOutreachDispatcher"/>) drains that queue a tick at a time so
/// even a large recipient build never serializes the web request.
///
/// <para>WhatsApp (<see cref="ListWhatsAppAsync"/> /
/// <see cref="MarkWhatsAppSentAsync"/>) is the deliberately conservative
/// exception, with a hard per-campaign cap.</para>
///
/// <para>The click/unsubscribe methods take the recipient id straight off the
/// tracking link. Everything else here requires platform admin.</para>
/// </summary>
public interface IPlatformCampaignService
{
    /// <summary>Side-effect free: reports the configuration state the UI
    /// needs (whether email sending and the campaign kill switch are on).</summary>
    CampaignSettingsDto GetSettings();

    /// <summary>The small, explicit starter-template set.</summary>
    IReadOnlyList<CampaignTemplateDto> GetTemplates();

    /// <summary>
    /// Counts the audience for a filter before any campaign exists; nothing is queued.
    /// </summary>
    Task<AudiencePreviewDto> PreviewAsync(AudiencePreviewInput input, CancellationToken ct);
    /// <summary>
    /// Pages through the members a filter resolves to, for inspecting the audience.
    /// </summary>
    Task<PagedResult<AudienceMemberDto>> ListAudienceAsync(AudienceFilter filter, PageRequest page, CancellationToken ct);

    /// <summary>
    /// The actor id is recorded as the campaign's creator; failures come back as a Result.
    /// </summary>
    Task<Result<CampaignSummaryDto>> CreateAsync(CreateCampaignInput input, Guid actorUserId, CancellationToken ct);
    /// <summary>
    /// Paged campaign summaries.
    /// </summary>
    Task<PagedResult<CampaignSummaryDto>> ListAsync(PageRequest page, CancellationToken ct);
    /// <summary>
    /// One campaign with its detail; a missing id comes back as a failed Result.
    /// </summary>
    Task<Result<CampaignDetailDto>> GetAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// A null outcome lists recipients of every outcome.
    /// </summary>
    Task<PagedResult<CampaignRecipientRowDto>> ListRecipientsAsync(Guid id, string? outcome, PageRequest page, CancellationToken ct);

    /// <summary>Cancel a campaign that has not finished sending — every
    /// still-queued outbox row is cancelled too; already-dispatched rows are
    /// never touched.</summary>
    Task<Result<CampaignSummaryDto>> CancelAsync(Guid id, CancellationToken ct);

    /// <summary>Recipients of <paramref name="id"/> opted in for WhatsApp
    /// whose message has not been marked sent yet — <paramref name="onlyUnsent"/>
    /// false returns every opted-in recipient (already-sent ones included)
    /// for the same campaign's audit screen.</summary>
    Task<PagedResult<CampaignWhatsAppRowDto>> ListWhatsAppAsync(Guid id, bool onlyUnsent, PageRequest page, CancellationToken ct);

    /// <summary>Idempotent: marks one opted-in recipient's WhatsApp message
    /// as sent. Re-marking an already-sent recipient is a silent no-op.</summary>
    Task<Result> MarkWhatsAppSentAsync(Guid campaignId, Guid recipientId, CancellationToken ct);

    /// <summary>Records a click and returns the URL to redirect to.</summary>
    Task<string> RegisterClickAsync(Guid recipientId, CancellationToken ct);

    /// <summary>Idempotent — already-unsubscribed recipients are a
    /// <c>true</c> no-op.</summary>
    Task<bool> UnsubscribeAsync(Guid recipientId, CancellationToken ct);
}
