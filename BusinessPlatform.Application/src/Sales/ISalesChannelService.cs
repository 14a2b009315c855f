/*
 * Maintains the sales channels a sale is attributed to; listing can be limited to active ones, and
 * create and update share one SaveSalesChannel input.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Sales;

/// <summary>The sales channels a sale can be attributed to.</summary>
public interface ISalesChannelService
{
    Task<IReadOnlyList<SalesChannelDto>> ListAsync(bool activeOnly, CancellationToken ct);
    Task<Result<SalesChannelDto>> CreateAsync(SaveSalesChannel input, CancellationToken ct);
    Task<Result<SalesChannelDto>> UpdateAsync(Guid id, SaveSalesChannel input, CancellationToken ct);
    Task<Result> DeleteAsync(Guid id, CancellationToken ct);
}
