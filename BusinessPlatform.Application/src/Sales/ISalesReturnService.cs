using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Sales;

/// <summary>
/// Sale returns: listing, detail, posting and cancellation.
/// </summary>
public interface ISalesReturnService
{
    /// <summary>
    /// Pages over posted returns; the detail view is fetched separately by id.
    /// </summary>
    Task<PagedResult<SalesReturnDto>> ListAsync(PageRequest page, CancellationToken ct);
    Task<Result<SalesReturnDetailDto>> GetAsync(Guid id, CancellationToken ct);
    /// <summary>
    /// Cancelling takes a reason input like the other cancellable documents, rather than deleting
    /// the return.
    /// </summary>
    Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct);

    /// <summary>Post a sale return. Returns to sale land in the
    /// sale's own location with the same costing origin and refund; other
    /// condition returns remain stock-out and require their configured account.</summary>
    Task<Result<SalesReturnDto>> CreateAsync(CreateSalesReturn input, CancellationToken ct);
}
