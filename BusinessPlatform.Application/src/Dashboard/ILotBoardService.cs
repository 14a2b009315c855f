using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Application.Dashboard;

/// <summary>
/// The Lots board: the consignment lots received in a date window with their
/// outstanding revenue, plus the window's summary.
/// </summary>
public interface ILotBoardService
{
    /// <summary>
    /// Build the board for the inclusive window <paramref name="from"/>..
    /// <paramref name="to"/>, uncapped.
    /// </summary>
    Task<LotBoard> GetAsync(DateOnly from, DateOnly to, CancellationToken ct);

    /// <summary>
    /// Build the board, lot-capped so an unbounded date filter cannot allocate an
    /// unbounded board: at most <paramref name="maxLots"/> lots are materialised.
    /// </summary>
    Task<LotBoard> GetAsync(DateOnly from, DateOnly to, int maxLots, CancellationToken ct);
}
