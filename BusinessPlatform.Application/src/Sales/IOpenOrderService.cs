/*
 * Declares the open-order contract: listing is a plain read, while saving, claiming, releasing,
 * closing and splitting are keyed by the order's id and return a Result, so callers check the
 * outcome of each call.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Sales;

/// <summary>Open (parked) orders — saved, claimed, released, closed or split.</summary>
public interface IOpenOrderService
{
    Task<IReadOnlyList<OpenOrderDto>> ListAsync(CancellationToken ct);
    Task<Result<OpenOrderSaved>> SaveAsync(Guid id, SaveOpenOrder input, CancellationToken ct);
    Task<Result<OpenOrderClaim>> ClaimAsync(Guid id, CancellationToken ct);
    Task<Result<OpenOrderDto>> ReleaseAsync(Guid id, ReleaseOpenOrder input, CancellationToken ct);
    Task<Result<OpenOrderDto>> CloseAsync(Guid id, CloseOpenOrder input, CancellationToken ct);
    Task<Result<OpenOrderSplitOutcome>> SplitAsync(Guid id, SplitOpenOrder input, CancellationToken ct);
}
