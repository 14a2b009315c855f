using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Notifications;

/// <summary>
/// Campaigns over the templated message log. A campaign groups many sends so the report answers "how many got it,
/// how many didn't, which were marketing vs due reminders".
/// </summary>
public interface ICampaignService
{
    /// <summary>Campaigns newest-first, with per-status counts.</summary>
    Task<IReadOnlyList<CampaignDto>> ListAsync(CancellationToken ct);

    /// <summary>Create a draft (Bengali name allowed).</summary>
    Task<Result<CampaignDto>> CreateAsync(CreateCampaign input, CancellationToken ct);

    /// <summary>Actually send (SMS when SSL is live, else logged-unsent), tag every log row with the campaign, and stamp its
    /// dispatch time. A campaign sends once — dispatching a non-draft is refused.</summary>
    Task<Result<CampaignDto>> DispatchAsync(Guid id, CancellationToken ct);
}
