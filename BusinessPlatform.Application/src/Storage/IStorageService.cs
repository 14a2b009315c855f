/*
 * Declares storage lots: a paged list filtered by status, party and season, receiving and
 * cancelling a lot, releasing bags, lending against a lot, and a per-party farmer view.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Storage;

namespace BusinessPlatform.Application.Storage;

/// <summary>Storage lots — receiving, releasing bags, lending against a lot, and the farmer view.</summary>
public interface IStorageService
{
    Task<PagedResult<StorageLotListItem>> ListAsync(PageRequest page, StorageLotStatus? status, Guid? partyId, string? season, CancellationToken ct);
    Task<Result<StorageLotDto>> GetAsync(Guid id, CancellationToken ct);
    Task<Result<StorageLotDto>> ReceiveAsync(ReceiveStorageLot input, CancellationToken ct);
    Task<Result> CancelAsync(Guid id, CancelDocument input, CancellationToken ct);
    /// <summary>
    /// The preview needs only the lot id and a bag count, while the release itself takes a full
    /// ReleaseStorageBags input.
    /// </summary>
    Task<Result<StorageReleasePreview>> PreviewReleaseAsync(Guid id, int bags, CancellationToken ct);
    Task<Result<StorageLotDto>> ReleaseAsync(Guid id, ReleaseStorageBags input, CancellationToken ct);
    Task<Result<StorageLotDto>> LendAsync(Guid id, LendAgainstLot input, CancellationToken ct);
    Task<Result<StorageFarmerDto>> FarmerAsync(Guid partyId, CancellationToken ct);
}
