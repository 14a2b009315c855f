using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BookingService : IBookingService
{
    public async Task<Result<IReadOnlyList<DepartureDto>>> DeparturesAsync(Guid resourceId,
        DateOnly date, CancellationToken cancellationToken)
    {
        // Everything comes from one scan of the day's bookings. A resource of
        // kind "departure" carries its seat cap on the resource itself.
        var resource = await _db.Set<BookableResource>()
            .AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == resourceId, cancellationToken);
        if (resource is null) return Error.NotFound("Sailing not found.");

        var rows = await (from b in _db.Bookings.AsNoTracking()
                          where b.ResourceId == resourceId && b.CheckIn == date
                          where b.Status == BookingStatus.Reserved || b.Status == BookingStatus.Confirmed
                                || b.Status == BookingStatus.CheckedIn || b.Status == BookingStatus.CheckedOut
                          select new { b.StartTime, b.EndTime, b.Units, b.SeatNos }).ToListAsync(cancellationToken);

        // Build the per-sailing aggregate filtered by resource.
        IReadOnlyList<DepartureDto> dto = rows
            .Where(r => r.StartTime is not null)
            .GroupBy(r => r.StartTime!.Value)
            .Select(g =>
            {
                // Seats sold count units, not rows. Two bookings of 2 and 3 units on a cap of 40
                // give 5 sold and 35 left.
                var booked = g.Sum(r => r.Units);
                // Seats left never go below zero, even when the units sold exceed the cap.
                return new DepartureDto(
                    g.Key,
                    g.Select(r => r.EndTime).FirstOrDefault(e => e.HasValue),
                    resource.Capacity,
                    booked,
                    Math.Max(0m, resource.Capacity - booked),
                    g.SelectMany(r => SeatList.Split(r.SeatNos))
                        .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
                        .ToList());
            })
            .OrderBy(d => d.StartTime)
            .ToList();
        return Result.Success(dto);
    }

    private async Task<Result<SeriesCancelResult>> CancelSeriesAsync(Guid id,
        AdvanceDecision? advance, CancellationToken token)
    {
        // Only the bookings after the anchor that are still booked and not yet
        // invoiced go; the past stays as it was.
        var anchor = await _db.Bookings.AsNoTracking()
            .Where(b => b.Id == id)
            .Select(b => new { b.SeriesId, b.CheckIn })
            .FirstOrDefaultAsync(token);
        if (anchor is null) return Error.NotFound("Booking not found.");
        if (anchor.SeriesId is not Guid seriesId) return Error.Validation("This booking is not part of a weekly repeat.");
        var (today, _) = await BusinessClock.TodayAsync(_db, token);

        // A booking must come after the anchor, must not fall before the business day's date, must
        // still be Reserved or Confirmed and must have no sales invoice. The anchor itself is never included.
        var ids = await _db.Bookings.AsNoTracking()
            .Where(b => b.SeriesId == seriesId
                        && b.Id != id
                        && (b.Status == BookingStatus.Reserved || b.Status == BookingStatus.Confirmed)
                        && b.CheckIn > anchor.CheckIn
                        && b.CheckIn >= today
                        && b.SalesInvoiceId == null)
            .OrderBy(b => b.CheckIn)
            .Select(b => b.Id)
            .ToListAsync(token);

        var refund = 0m;
        foreach (var bookingId in ids)
        {
            // Each booking is locked by its own id before its status is changed, one booking at a
            // time in check-in order, so that concurrent edits of the same booking wait their
            // turn.
            await _db.LockDocumentAsync("booking", bookingId, token);
            var done = await UpdateBookingStatusCoreAsync(bookingId, BookingStatus.Cancelled, advance, token);
            // The first failure returns at once. The bookings cancelled before it are not rolled
            // back here, and the refund sum is dropped.
            if (done.IsFailure) return done.Error;
            // Refunds add up across the series.
            refund += done.Value.AdvanceOutcome?.Amount ?? 0m;
        }

        // An empty series still succeeds, with a count of 0 and a refund of 0. With no decision
        // given, the reported action is Keep.
        return Result.Success(new SeriesCancelResult(ids.Count, advance?.Action ?? AdvanceAction.KeepAsCredit, refund));
    }
}
