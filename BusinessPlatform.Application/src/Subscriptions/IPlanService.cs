/*
 * Reads hand back plans directly, while create and update share one upsert input and wrap the
 * saved plan in a Result.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Subscriptions;

/// <summary>The platform's subscription plans — global, administered from the admin area.</summary>
public interface IPlanService
{
    Task<IReadOnlyList<PlanDto>> ListAsync(bool includeInactive, CancellationToken ct);
    /// <summary>
    /// Unlike the two writes, this read returns no Result wrapper.
    /// </summary>
    Task<PlanDto> GetAsync(Guid id, CancellationToken ct);
    Task<Result<PlanDto>> CreateAsync(UpsertPlanInput input, CancellationToken ct);
    Task<Result<PlanDto>> UpdateAsync(Guid id, UpsertPlanInput input, CancellationToken ct);
}
