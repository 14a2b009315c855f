using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Inventory;

/// <summary>List and review stock shortfalls — egg's "জরুরী চাহিদা" board.</summary>
public interface IStockShortfallService
{
    /// <summary>Open shortfalls by default (<paramref name="open"/>=false shows
    /// acknowledged/closed too). <paramref name="warehouseId"/> filters to one
    /// branch — the management view passes it explicitly, the daily board
    /// leaves it null and scopes by the caller's warehouse instead.</summary>
    Task<PagedResult<StockShortfallDto>> ListAsync(bool open, Guid? warehouseId, PageRequest page, CancellationToken ct);

    /// <summary>Owner/Manager mark an Open shortfall as reviewed. Not "done":
    /// that stays with the Purchase task linked on the page.</summary>
    Task<Result> ReviewAsync(Guid id, CancellationToken ct);
}
