using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Assets;

public interface IFixedAssetService
{
    Task<AssetSummaryDto> SummaryAsync(CancellationToken ct);
    Task<IReadOnlyList<FixedAssetDto>> ListAsync(CancellationToken ct);
    Task<Result<FixedAssetDto>> CreateAsync(CreateFixedAsset input, CancellationToken ct);
    /// <summary>
    /// Runs up to asOf. Each run is posted under its own source id, so ReverseBySourceIdAsync can
    /// undo it.
    /// </summary>
    Task<Result<DepreciationRunResultDto>> RunDepreciationAsync(DateOnly asOf, CancellationToken ct);
    /// <summary>
    /// Disposal retires the asset; CancelAsync is for a non-disposal undo.
    /// </summary>
    Task<Result<FixedAssetDto>> DisposeAsync(Guid id, DisposeFixedAsset input, CancellationToken ct);

    /// <summary>Edit cost / depreciation terms (life, salvage, method).</summary>
    Task<Result<FixedAssetDto>> UpdateAsync(Guid id, UpdateFixedAsset input, CancellationToken ct);

    /// <summary>Cancel an asset for a non-disposal reason (bought by mistake / revert),
    /// reversing its booking.</summary>
    Task<Result<FixedAssetDto>> CancelAsync(Guid id, BusinessPlatform.Application.Capital.CancelRecord input, CancellationToken ct);
}
