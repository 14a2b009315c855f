using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Inventory;

/// <summary>Per-batch expiry: each open stock layer's own expiry
/// date, with the product's at-risk window and due-date state attached.
/// Stock is still one combined number per product — this shows how that
/// number splits across dates. Product-wide, not warehouse-scoped.</summary>
public interface IStockExpiryService
{
    /// <summary>Every open layer of a product, nearest expiry first (then by
    /// arrival), with AtRisk flagged per the product's window.</summary>
    Task<Result<IReadOnlyList<ExpiryLayerDto>>> ListAsync(Guid productId, CancellationToken ct);

    /// <summary>Set or clear (null) one layer's expiry date. Owner/Manager.
    /// Only the date is editable — a batch number or arrival date maintained
    /// after the fact would quietly rewrite history.</summary>
    Task<Result<ExpiryLayerDto>> SetAsync(Guid layerId, DateOnly? expiryDate, CancellationToken ct);
}
