/*
 * Cancels an open van trip that has produced no bills. Any positive stock left in the van
 * warehouse is summed per product and variant and moved back to the trip's source warehouse by a
 * transfer. The trip is then marked cancelled and saved with a concurrency guard, and a failed
 * transfer stops the cancel before the trip's status changes.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Inventory;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>EF implementation of the van-trip hand-off / return workflow.</summary>
public sealed partial class VanTripService : IVanTripService
{
    public async Task<Result> CancelAsync(Guid id, CancellationToken token = default)
    {
        var trip = await _db.VanTrips.FirstOrDefaultAsync(t => t.Id == id, token);
        if (trip is null) return Result.Failure(Error.NotFound("Trip not found."));
        if (trip.Status != VanTripStatus.Open)
            return Result.Failure(Error.Conflict("Only an open trip can be cancelled."));
        // Checked before any stock is read, so a refused cancel never creates a transfer.
        if ((await SalesOfAsync(trip, token)).Bills > 0)
            return Result.Failure(Error.Conflict(
                "Bills were already made from this van. Settle the trip instead."));

        // Whatever is still in the van goes straight back to the source warehouse as a reverse transfer.
        var held = await _db.StockBalances.AsNoTracking()
            .Where(b => b.WarehouseId == trip.VanWarehouseId && b.QtyBase > 0)
            .GroupBy(b => new { b.ProductId, b.VariantId })
            .Select(g => new { g.Key.ProductId, g.Key.VariantId, Qty = g.Sum(x => x.QtyBase) })
            .ToListAsync(token);
        // An empty van creates no transfer and leaves ReturnTransferId unset.
        if (held.Count > 0)
        {
            var today = (await BusinessClock.TodayAsync(_db, token)).Item1;
            var back = await _transfers.CreateAsync(new CreateTransfer(
                trip.VanWarehouseId, trip.SourceWarehouseId, today,
                held.Select(s => new TransferLineInput(s.ProductId, s.VariantId, null, s.Qty)).ToList(),
                $"Van trip {trip.Number} cancelled — goods back"), token);
            if (back.IsFailure) return Result.Failure(back.Error);
            // Links the trip to the transfer that emptied the van.
            trip.ReturnTransferId = back.Value.Id;
        }

        trip.Status = VanTripStatus.Cancelled;
        // SettledAtUtc also records when the trip was cancelled.
        trip.SettledAtUtc = DateTimeOffset.UtcNow;
        // A concurrent change to the trip makes this save fail with the given message.
        return await ConcurrencySafeSave.SaveGuardedAsync(_db,
            "This trip was changed by someone else. Reload it and try again.", token);
    }
}
