/*
 * Stock port keyed by product, optional variant and warehouse, where every method reports its
 * outcome through Result so callers can check for failure.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Abstractions;

public interface IInventoryService
{
    /// <summary>
    /// Applies one movement to a named batch; the trailing optional parameters default to null, or
    /// to false and true for netShortfall, so most callers pass only the required ones.
    /// </summary>
    Task<Result<StockApplyResult>> ApplyAsync(
        Guid productId, Guid? variantId, Guid warehouseId,
        string batchNo, StockMovementType type,
        decimal qtyBaseDelta, decimal unitCostForReceipt,
        AllocationTargetType? sourceType, Guid? sourceId, Guid? sourceLineId,
        DateOnly date, CancellationToken ct,
        DateOnly? expiry = null, decimal? undoReceiptValue = null, DateOnly? receivedOn = null,
        decimal? allowNegativeAtCost = null, bool netShortfall = true);

    Task<Result<LotIssue>> IssueLotsAsync(
        Guid productId, Guid? variantId, Guid warehouseId, decimal qtyBase,
        LotFilter filter, StockMovementType type,
        AllocationTargetType? sourceType, Guid? sourceId, Guid? sourceLineId,
        DateOnly date, CancellationToken ct, bool expiredFirst = false, bool allowShort = false,
        decimal? specificValue = null);

    /// <summary>
    /// Takes the same selection inputs as IssueLotsAsync but no source or allowShort, and yields a
    /// LotTake list instead of a LotIssue.
    /// </summary>
    Task<Result<IReadOnlyList<LotTake>>> PlanLotsAsync(
        Guid productId, Guid? variantId, Guid warehouseId, decimal qtyBase,
        LotFilter filter, StockMovementType type, DateOnly date,
        CancellationToken ct, bool expiredFirst = false);

    Task<Result<decimal>> RevalueAsync(Guid productId, Guid? variantId, Guid warehouseId,
        string batchNo, decimal newUnitCost, DateOnly date, CancellationToken ct);
}
