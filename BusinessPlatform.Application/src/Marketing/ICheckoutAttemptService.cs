using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Marketing;

/// <summary>
/// Observes checkout attempts for conversion reporting; capture calls must never fail the checkout
/// itself, while the admin calls return paged results or Results.
/// </summary>
public interface ICheckoutAttemptService
{
    /// <summary>
    /// Record a customer's intent to start paid checkout, which is created as
    /// 'started' and later updated (verified/abandoned) when the order
    /// resolves. Best-effort and self-catching: a failure here must never
    /// block the checkout it observes.
    /// </summary>
    Task CapturePlanAsync(
        Guid userId,
        string planName,
        string billingCycle,
        decimal? value,
        string currency,
        CancellationToken ct);

    /// <summary>
    /// Record an SMS-licence order attempt (value=BDT, requested units).
    /// Same never-block-checkout semantics as <see cref="CapturePlanAsync"/>.
    /// </summary>
    Task CaptureLicenceAsync(CaptureCheckoutInput input, CancellationToken ct);

    /// <summary>
    /// A null outcome lists every attempt; otherwise only attempts with that outcome.
    /// </summary>
    Task<PagedResult<CheckoutAttemptDto>> ListAsync(
        string? outcome,
        PageRequest page,
        CancellationToken ct);

    /// <summary>Conversion rate over all attempts; rate is null when nothing
    /// tracked so the page shows "—" rather than a misleading 0%.</summary>
    Task<CheckoutStatsDto> StatsAsync(CancellationToken ct);

    /// <summary>Admin's last-outcome override bookkeeping (outcome + note).</summary>
    Task<Result<CheckoutAttemptDto>> UpdateAsync(
        Guid id,
        UpdateCheckoutInput input,
        CancellationToken ct);
}
