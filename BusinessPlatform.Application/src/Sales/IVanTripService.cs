/*
 * Van trips run from StartAsync through optional TopUpAsync calls to settlement;
 * PreviewSettleAsync takes the same SettleVanTrip input as SettleAsync, so the preview and the
 * real settle are fed the same way.
 */
using BusinessPlatform.Application.Common;

namespace BusinessPlatform.Application.Sales;

/// <summary>Salesman van trips — load, top up, settle or cancel.</summary>
public interface IVanTripService
{
    Task<PagedResult<VanTripDto>> ListAsync(PageRequest page, CancellationToken ct);
    Task<Result<VanTripDetailDto>> GetAsync(Guid id, CancellationToken ct);
    Task<Result<VanTripDto>> StartAsync(StartVanTrip input, CancellationToken ct);
    Task<Result<VanTripDto>> TopUpAsync(Guid id, IReadOnlyList<VanTripLineInput> lines, CancellationToken ct);
    Task<Result<VanSettlePreviewDto>> PreviewSettleAsync(Guid id, SettleVanTrip input, CancellationToken ct);
    Task<Result<VanTripDto>> SettleAsync(Guid id, SettleVanTrip input, CancellationToken ct);
    Task<Result> CancelAsync(Guid id, CancellationToken ct);
}
