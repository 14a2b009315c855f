using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Sales;

namespace BusinessPlatform.Application.Public;

/// <summary>The owning business's own side of the Online Shop page family: their store's delivery/tax settings
/// (the public storefront READS these, never stores a second set), per-item visibility, and order intake/accept/complete.
/// Every read here is operator-scoped automatically by #6's filters — no method takes a tenant id.</summary>
public interface IStoreAdminService
{
    /// <summary>
    /// The public storefront reads these same settings; there is no second copy, so whatever is
    /// saved here is what customers see.
    /// </summary>
    Task<PublicLinksSettingsDto> GetSettingsAsync(CancellationToken ct);
    /// <summary>
    /// Scoped to the caller's business by the tenant filters; the DTO carries no tenant id to
    /// redirect the write.
    /// </summary>
    Task<Result<PublicLinksSettingsDto>> SaveSettingsAsync(PublicLinksSettingsDto input, CancellationToken ct);

    /// <summary>Every non-service product this business owns, with the two visibility flags — spec says list-only-controls-
    /// discoverability, so an operator's act to flip one is explicit and this is the read side they're flipping from.
    /// <paramref name="search"/> filters by name/barcode (every .NET-table read is a bounded seek, never a
    /// whole-catalogue scan).</summary>
    Task<PagedResult<StoreProductRow>> ProductsAsync(string? search, bool onlyListed, int page, int pageSize, CancellationToken ct);

    /// <summary>
    /// Flips one of the two visibility flags listed by ProductsAsync; only flagged items appear in
    /// the public catalogue.
    /// </summary>
    Task<Result> SetVisibilityAsync(SetStoreVisibility input, CancellationToken ct);

    /// <summary>The operator's main board — received orders newest first. Tenant-wide, NOT scoped to whichever store (if any) the
    /// caller happens to be impersonating: the row carries its own store tag, and hiding a day's orders the moment the POS rail
    /// switches store is a trap.</summary>
    Task<PagedResult<StorefrontOrderDto>> OrdersAsync(StorefrontOrderStatus? status, int page, int pageSize, CancellationToken ct);

    /// <summary>
    /// Moves a received order between StorefrontOrderStatus values; OrdersAsync filters on the same
    /// status.
    /// </summary>
    Task<Result<StorefrontOrderDto>> SetOrderStatusAsync(Guid id, StorefrontOrderStatus status, CancellationToken ct);

    /// <summary>Seasons all three charges in one save — the one figure the spec's own example (charges 100+100+90 = 290) holds
    /// that the per-line tax and unit price together can't (see <see cref="BusinessPlatform.Domain.Sales.StorefrontOrder.ApplyCharges"/>).</summary>
    Task<Result<StorefrontOrderDto>> UpdateChargesAsync(Guid id, UpdateStorefrontOrderCharges input, CancellationToken ct);

    /// <summary>Seasons this order into a real quotation (Cost Note's clone flow) — see
    /// <see cref="BusinessPlatform.Application.Sales.IQuotationService"/>'s header for the own-schema decision (NOT
    /// SavedCartRow).</summary>
    Task<Result<StorefrontOrderDto>> ToQuotationAsync(Guid id, CancellationToken ct);

    /// <summary>One received order with its surrounding context, for the operator's order screen.</summary>
    Task<Result<StorefrontOrderContext>> GetOrderAsync(Guid id, CancellationToken ct);

    /// <summary>
    /// Edits a received order and returns the updated DTO; charges have their own path in
    /// UpdateChargesAsync.
    /// </summary>
    Task<Result<StorefrontOrderDto>> UpdateOrderAsync(Guid id, UpdateStorefrontOrder input, CancellationToken ct);

    /// <summary>
    /// Delivery of a storefront order; returns the updated order so the board can refresh without a
    /// second read.
    /// </summary>
    Task<Result<StorefrontOrderDto>> DeliverAsync(Guid id, DeliverStorefrontOrder input, CancellationToken ct);

    /// <summary>
    /// The count of orders still waiting on the operator, for the board's badge.
    /// </summary>
    Task<int> NewOrderCountAsync(CancellationToken ct);

    /// <summary>
    /// Per-status counts in one call, so the board does not need one query per status.
    /// </summary>
    Task<StorefrontOrderCounts> OrderCountsAsync(CancellationToken ct);
}
