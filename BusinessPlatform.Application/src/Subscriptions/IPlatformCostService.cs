using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>Platform-admin outgoings — SMS around the rest of the fleet, and the payment service fees
/// the gateways took out before crediting Business Eye's balance.</summary>
public interface IPlatformCostService
{
    /// <summary>Every entry inside the range, newest first — the same range the summary is computed for.</summary>
    Task<IReadOnlyList<PlatformCostDto>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct);
    /// <summary>
    /// Totals over the last given number of months.
    /// </summary>
    Task<PlatformCostSummaryDto> SummaryAsync(int months, CancellationToken ct);
    /// <summary>
    /// Validation failures come back as a Result.
    /// </summary>
    Task<Result<PlatformCostDto>> CreateAsync(PlatformCostInput input, CancellationToken ct);
    /// <summary>
    /// Validation failures come back as a Result.
    /// </summary>
    Task<Result<PlatformCostDto>> UpdateAsync(Guid id, PlatformCostInput input, CancellationToken ct);
    /// <summary>Permanent — there is nothing to restore, the same way a plan falls away.</summary>
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}
