/*
 * Checks whether a booking fits a resource's calendar and capacity, and builds a checkout summary
 * line. AddBookingAsync takes a per-resource lock first. It then routes an arrival near the
 * resource's checkout time to DepartureClashAsync, and checks anything else for date and time
 * overlap. ValidateSlotAsync works out a check-out date and end time from the resource's settings
 * and then calls AddBookingAsync. IsDeparture and DepartureClashAsync share one 30-minute
 * tolerance. ValidateLoadAsync checks units and seat numbers against what is already taken, and
 * every method reads through the one injected context.
 */
using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BookingService(AppDbContext db) : IBookingService
{
    private readonly AppDbContext _db = db;

    /// <summary>
    /// Returns null when the slot is free, and otherwise a conflict error naming the first clashing
    /// booking; equipment is never checked here.
    /// </summary>
    public async Task<Error?> AddBookingAsync(Guid? self, DateOnly start, DateOnly? checkOut,
        TimeOnly? from, TimeOnly? to, BookableResource resource,
        decimal units = 1, string? seatNos = null, CancellationToken ct = default)
    {
        if (resource.Type == ResourceType.Equipment) return null;
        // The lock is taken before any read, so both the departure query and the overlap query
        // below run under it.
        await UnitOfWork.LockDocumentAsync(_db, "booking-resource", resource.Id, ct);
        if (IsDeparture(resource, from))
            return await DepartureClashAsync(resource, self, start, from!.Value, units, seatNos, ct);
        // A missing or non-advancing check-out makes the span one day: a start of 10 March with
        // check-out null or 10 March gives an end of 11 March.
        var end = checkOut is { } co && co > start ? co : start.AddDays(1);
        var rid = resource.Id;
        // A held booking whose check-out is missing or not after its check-in counts as a single
        // day, so it stays in the result only if it starts on or after the new start. Only
        // Pending, Reserved, Confirmed and CheckedIn bookings can clash here.
        var all = await _db.Bookings.AsNoTracking()
            .Where(b => b.ResourceId == rid && b.Id != self && b.CheckIn < end
                        && (b.Status == BookingStatus.Pending || b.Status == BookingStatus.Reserved
                            || b.Status == BookingStatus.Confirmed || b.Status == BookingStatus.CheckedIn)
                        && (b.CheckOut != null && b.CheckOut > b.CheckIn
                            ? b.CheckOut > start
                            : b.CheckIn >= start))
            .OrderBy(b => b.CheckIn).ThenBy(b => b.StartTime)
            .Select(b => new Held(b.Number, b.CheckIn, b.CheckOut, b.StartTime, b.EndTime))
            .ToListAsync(ct);
        // Rows arrive in check-in then start-time order, so the earliest overlapping booking is
        // reported; a held booking with no check-out is passed with its check-in as both ends.
        var clash = all.FirstOrDefault(c => ConflictRules.Overlaps(
            start, end, from, to,
            new ConflictRules.Candidate(c.CheckIn, c.CheckOut ?? c.CheckIn, c.StartTime, c.EndTime)));
        return clash is null ? null : Taken(resource, clash);
    }

    public async Task<Error?> ValidateSlotAsync(Guid? self, DateOnly date, BookableResource resource,
        TimeOnly start, decimal units = 1, string? seatNos = null, CancellationToken ct = default)
    {
        // Example: MaxStayNights 2 on 10 March gives check-out 12 March, and SlotMinutes 45 from
        // 10:00 gives an end of 10:45; a null or non-positive setting leaves that value null.
        DateOnly? checkOut = resource.MaxStayNights is >= 1 ? date.AddDays(resource.MaxStayNights.Value) : null;
        return await AddBookingAsync(self, date, checkOut, start,
            resource.SlotMinutes is int m && m > 0 ? start.AddMinutes(m) : null, resource, units, seatNos, ct);
    }

    /// <summary>The hotel's calendar date at which a booking departs — the change-over (e.g. 09:00),
    /// else midnight of its last night, else the day after check-in.</summary>
    public static DateTimeOffset? DepartureAt(Booking b, BookableResource resource, string timeZone)
    {
        // FindSystemTimeZoneById throws for an id the system does not know.
        var tz = TimeZoneInfo.FindSystemTimeZoneById(timeZone);
        // Example: check-out 12 March with an 11:00 checkout time gives 12 March 11:00, and
        // without a checkout time it gives 11 March 00:00; with no check-out at all, the result is
        // midnight on the day after check-in.
        var date = b.CheckOut is { } co
            ? (resource.CheckoutTime is { } t ? co : co.AddDays(-1))
            : b.CheckIn.AddDays(1);
        var at = resource.CheckoutTime ?? new TimeOnly(0, 0);
        return new DateTimeOffset(date.ToDateTime(at), tz.GetUtcOffset(date.ToDateTime(at)));
    }

    /// <summary>
    /// Example: a checkout time of 11:00 gives true for 10:30 through 11:30 and false for 11:40;
    /// differences are not taken across midnight, so 23:50 and 00:10 are 23h40 apart.
    /// </summary>
    internal static bool IsDeparture(BookableResource r, TimeOnly? from) =>
        r.CheckoutTime is { } t && from is { } f && -CheckoutTolerance <= f.ToTimeSpan() - t.ToTimeSpan()
                                                  && f.ToTimeSpan() - t.ToTimeSpan() <= CheckoutTolerance;

    /// <summary>Departures are grouped by the change-over hour — an arrival this close to your checkout counts
    /// as the same turnover window.</summary>
    private static readonly TimeSpan CheckoutTolerance = TimeSpan.FromMinutes(30);

    public async Task<Error?> DepartureClashAsync(BookableResource resource, Guid? self,
        DateOnly start, TimeOnly from, decimal units, string? seatNos, CancellationToken ct)
    {
        // Only bookings with both a start time and a check-out qualify, with Pending and Cancelled
        // left out. The date filter keeps bookings leaving on the new start date, or those leaving
        // the day before whose start time is no earlier than 30 minutes before from.
        var held = await _db.Bookings.AsNoTracking()
            .Where(b => b.ResourceId == resource.Id && b.Id != self && b.Status != BookingStatus.Pending
                        && b.Status != BookingStatus.Cancelled
                        && b.StartTime != null && b.CheckOut != null)
            .Where(b => b.CheckOut == start
                     || (b.CheckOut!.Value.AddDays(1) == start
                         && b.StartTime!.Value >= from.AddMinutes(-CheckoutTolerance.TotalMinutes)))
            .Select(b => new { b.Number, b.StartTime })
            .ToListAsync(ct);
        // Example: from 11:00 and a held start time of 10:45 give d of minus 15 minutes, which is
        // inside the window, so that booking's number goes into the message.
        var clash = held.FirstOrDefault(b => {
            var d = b.StartTime!.Value.ToTimeSpan() - from.ToTimeSpan();
            return -CheckoutTolerance <= d && d <= CheckoutTolerance;   // grouped with an arrival within the window
        });
        return clash is null ? null : Error.Conflict($"“{resource.Name}” is already due out at {from:HH:mm} — booking #{clash.Number}.");
    }

    public async Task<Result<(decimal units, string? seatNos, bool passTaken)>> ValidateLoadAsync(
        Guid? self, DateOnly start, TimeOnly start2, BookableResource resource,
        decimal units, string? seatNos, CancellationToken ct)
    {
        // Spaces skip the load check and always take one unit with no seat numbers.
        if (resource.Type == ResourceType.Space) return (1m, null, false);

        if (resource.VehicleType is { } vt)
        {
            // Equipment, or a vehicle type without a count of at least one, is checked as a single
            // unit.
            if (resource.Type == ResourceType.Equipment || resource.VehicleCount is not >= 1)
            {
                var taken = await TakenLoadAsync(self, start, start2, resource, units, seatNos, ct);
                if (taken.HasValue) return Error.Conflict(roomMsg(resource, taken.Value));
                return (1m, null, false);
            }
            // Example: a request for numbers 3 and 5 where 5 is taken gives a conflict naming 5.
            // If both are free, the result carries units 2 and "3,5", and these replace the units
            // passed in.
            var nums = PickSeats(resource.VehicleCount.Value, seatNos);
            if (nums.Count == 0) return Error.Validation($"Enter at least one {vt.ToString().ToLowerInvariant()} number.");
            var takenA = await TakenLoadAsync(self, start, start2, resource, units, seatNos, ct);
            var free = FreeSeatNumbers(resource.VehicleCount.Value, takenA.seatNos);
            var clash = nums.Where(n => !free.Contains(n)).ToList();
            return clash.Count == 0
                ? Result<(decimal, string?, bool)>.Ok((nums.Count, string.Join(",", nums), takenA.passTaken))
                : Error.Conflict(seats(resource.VehicleType.Value, clash));
        }

        // Without a vehicle type, the resource is checked as one unit against what is already
        // taken.
        var taken2 = await TakenLoadAsync(self, start, start2, resource, units, seatNos, ct);
        return taken2.HasValue ? Error.Conflict(roomMsg(resource, taken2.Value)) : (1m, null, false);
    }

    public async Task<Result<BookingCheckoutResult>> CheckOutAsync(Booking b)
    {
        // now only stamps the result; nothing here writes to the database.
        var now = DateTimeOffset.UtcNow;
        // FirstAsync throws if no venue matches the booking's VenueId.
        var resource = await _db.Venues.AsNoTracking().Where(r => r.Id == b.VenueId)
            .Select(r => new { r.Type, r.VehicleType, r.VehicleCount }).FirstAsync();
        // Takes the highest parsed number, or the default when none parse; with 3, 12 and 7 the
        // line names 12.
        var lastOut = ParseNumbers(b.SeatNos).OrderByDescending(n => n).FirstOrDefault();
        // For a vehicle with no positive seat number, the booking's units fill the number slot,
        // while rooms always use lastOut.
        var line = resource.VehicleType is { } vtype
            ? $"{vtype.ToString().ToLowerInvariant()} #{(lastOut > 0 ? lastOut : b.Units)}"
            : resource.Type == ResourceType.Equipment ? $"rated unit(s) remaining (load {b.Units})"
            : $"room #{lastOut}";
        return new BookingCheckoutResult(b.Number, b.GuestName, now, $"checked out · {line}");
    }
}
