using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BookingService : IBookingService
{
    /// <summary>
    /// The departures of a transport resource on a day, and what each still has open.
    /// </summary>
    /// <remarks>
    /// One row per distinct start time any live booking has on that day. A cancelled
    /// booking does not count.
    /// </remarks>
    public async Task<Result<IReadOnlyList<DepartureDto>>> DeparturesOnAsync(
        Guid resourceId, DateOnly date, CancellationToken ct)
    {
        // A missing resource is reported before any booking is read, so an unknown id never looks
        // like a day with no departures.
        var resource = await _db.BookableResources.AsNoTracking()
            .FirstOrDefaultAsync(r => r.Id == resourceId, ct);
        if (resource is null)
            return Error.NotFound("Resource not found.");

        // Only Reserved, Confirmed, CheckedIn and CheckedOut hold seats; Cancelled and Deleted
        // rows are left out, and a booking without a start time is a whole-day booking, not a
        // departure.
        var bookings = await _db.Bookings.AsNoTracking()
            .Where(b => b.ResourceId == resourceId
                     && b.CheckIn == date
                     && b.StartTime != null
                     && (b.Status == BookingStatus.Reserved
                      || b.Status == BookingStatus.Confirmed
                      || b.Status == BookingStatus.CheckedIn
                      || b.Status == BookingStatus.CheckedOut))
            .Select(b => new { b.StartTime, b.EndTime, b.Units, b.SeatNos })
            .ToListAsync(ct);

        // Rows sharing a start time are one departure: its end is the latest end given, and with
        // capacity 12 and bookings of 3 and 4 units the departure shows 7 booked and 5 open.
        var departures = bookings
            .GroupBy(r => r.StartTime!.Value)
            .OrderBy(g => g.Key)
            .Select(g => new DepartureDto(
                g.Key, g.Max(r => r.EndTime), g.Sum(r => r.Units),
                Capacity: resource.Capacity - g.Sum(r => r.Units),
                g.Select(r => r.SeatNos).Where(s => s is not null).ToList()!))
            .ToList();

        return Result.Success<IReadOnlyList<DepartureDto>>(departures);
    }

    /// <summary>
    /// The shareable things the staff can take a booking against.
    /// </summary>
    public async Task<IReadOnlyList<ResourceDto>> ListResourcesAsync(
        bool activeOnly, CancellationToken ct)
    {
        // Ordered by name either way, so the list keeps the same order with or without inactive
        // resources.
        var query = _db.BookableResources.AsNoTracking();
        if (activeOnly) query = query.Where(r => r.IsActive);
        return await query.OrderBy(r => r.Name)
            .Select(r => new ResourceDto(r.Id, r.Code, r.Name, r.Type, r.Capacity, r.Rate, r.IsActive))
            .ToListAsync(ct);
    }
}
