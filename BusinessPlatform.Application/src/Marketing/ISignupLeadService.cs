using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Marketing;

namespace BusinessPlatform.Application.Marketing;

/// <summary>Signup leads. Capture is reachable anonymously (public signup),
/// so every method here stays scoped to rows that already exist — nothing
/// creates a user, a tenant, or a role.</summary>
public interface ISignupLeadService
{
    /// <summary>Record (or refresh) one lead. Bounded per day and guarded
    /// against repeat calls; never throws on a valid input.</summary>
    Task CaptureAsync(CaptureSignupLeadInput input, LeadOrigin origin, CancellationToken ct);

    /// <summary>Best-effort: flag every open lead with this phone or email as
    /// registered once its user row exists. Never throws.</summary>
    Task MarkRegisteredAsync(Guid userId, string? phone, string? email, CancellationToken ct);

    /// <summary>
    /// A null status lists leads of every status.
    /// </summary>
    Task<PagedResult<SignupLeadDto>> ListAsync(
        SignupLeadStatus? status, PageRequest page, CancellationToken ct);

    /// <summary>
    /// Aggregate lead counts for the admin page.
    /// </summary>
    Task<SignupLeadStatsDto> StatsAsync(CancellationToken ct);

    /// <summary>Sales-notepad fields only — who a captured row IS is immutable.</summary>
    Task<Result<SignupLeadDto>> UpdateAsync(
        Guid id, UpdateLeadInput input, CancellationToken ct);

    /// <summary>Record the outcome of one call and move the row on (status set
    /// server-side). Rejects anything already registered or closed.</summary>
    Task<Result<LeadContactResultDto>> ContactAsync(
        Guid id, ContactLeadInput input, CancellationToken ct);

    /// <summary>
    /// Removes one lead row; the outcome for a missing id is carried by the Result.
    /// </summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);

    /// <summary>Bulk WhatsApp campaign over the lead book (capped at
    /// <see cref="SignupLeadRules.MaxPerCampaign"/>), skipping leads messaged within
    /// the repeat-guard window. One ops-bot alert for the whole batch.</summary>
    Task<Result<LeadContactResultDto>> CampaignAsync(
        LeadCampaignInput input, CancellationToken ct);
}

/// <summary>
/// Campaign bounds. With a 3-day guard, a lead contacted on day 1 is skipped by campaigns until the
/// window has passed. One campaign reaches at most 200 leads with at most 640 characters each.
/// </summary>
public static class SignupLeadRules
{
    /// <summary>Most leads one campaign messages.</summary>
    public const int MaxPerCampaign = 200;

    /// <summary>A lead contacted inside this window is skipped by a campaign.</summary>
    public const int RepeatGuardDays = 3;

    /// <summary>Longest campaign message.</summary>
    public const int MaxMessageLength = 640;
}
