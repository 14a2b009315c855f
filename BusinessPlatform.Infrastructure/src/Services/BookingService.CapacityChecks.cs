/*
 * Checks whether a new or edited booking fits on a bookable resource for a date, and lists a timed
 * resource's departures with booked counts, taken seats and prices. CheckHoldAsync runs three
 * checks in order: a whole-resource hold by a booking with no start time, then the departure's
 * seat total against capacity, then requested seats against taken ones. It returns the first
 * conflict as an Error, or null. Both public methods take competing bookings from
 * DepartureBookings, so the rule for which rows occupy a date lives in one query.
 */
using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Booking;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>Booking availability — the concurrency-safe capacity and seat checks live here once.</summary>
public sealed class BookingService(BusinessPlatformDbContext db) : IBookingService
{
    // A pending/confirmed booking without a departure time holds the whole resource for its
    // dates; otherwise the departure's remaining seats and the requested seat numbers are checked.
    public async Task<Error?> CheckHoldAsync(Guid? self, DateOnly date, BookableResource resource,
        TimeOnly start, decimal units, string? seatNos, CancellationToken ct)
    {
        var rid = resource.Id;
        // A stay whose CheckOut is after CheckIn holds every day from CheckIn up to but not
        // including CheckOut; any other untimed row holds only its CheckIn day. For example, 3rd
        // to 5th holds the 3rd and 4th but not the 5th. Excluding self keeps an edited booking
        // from clashing with itself, and ordering by CheckIn reports the earliest hold.
        var held = await db.Bookings.AsNoTracking()
            .Where(b => b.ResourceId == rid && b.Id != self
                        && b.StartTime == null && b.CheckIn <= date
                        && (b.Status == 0 || b.Status == 1 || b.Status == 2)
                        && (b.CheckOut != null && b.CheckOut > b.CheckIn
                            ? b.CheckOut > date
                            : b.CheckIn == date))
            .OrderBy(b => b.CheckIn)
            .Select(b => new Held(b.Number, b.CheckIn, b.CheckOut, b.StartTime, b.EndTime))
            .FirstOrDefaultAsync(ct);
        // A whole-resource hold ends the check before any seat counting.
        if (held is not null) return Taken(resource, held);

        // Passing start lets rows that check out on this date count when they share this departure
        // time. The Where then keeps only rows at exactly this start, so rows with no start time
        // drop out.
        var others = await DepartureBookings(rid, self, date, start)
            .Where(b => b.StartTime == start)
            .Select(b => new { b.Units, b.SeatNos }).ToListAsync(ct);

        var booked = others.Sum(b => b.Units);
        // With capacity 20, 18 seats already booked and 3 requested, 21 > 20 gives a conflict with
        // 2 seats left.
        if (booked + units > resource.Capacity)
        {
            // Clamped so overbooked departures report 0 rather than a negative count.
            var left = Math.Max(0, resource.Capacity - booked);
            return new Error(ErrorKind.Conflict,
                $"Only {left:0.##} seats left on this departure.",
                new Dictionary<string, object?>
                {
                    ["code"] = "booking.seats_full",
                    ["left"] = left,
                    ["capacity"] = resource.Capacity,
                    ["name"] = resource.Name,
                    ["startTime"] = start.ToString("HH:mm"),
                });
        }

        // Reached only after the capacity check passes.
        if (seatNos is not null)
        {
            // Comparison ignores case, so a request for "a3" clashes with a stored "A3".
            var taken = others.SelectMany(b => SeatList.Split(b.SeatNos)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var dupes = SeatList.Split(seatNos).Where(taken.Contains).ToList();
            if (dupes.Count > 0)
                return new Error(ErrorKind.Conflict,
                    $"Seat {string.Join(", ", dupes)} is already taken on this departure.",
                    new Dictionary<string, object?>
                    {
                        ["code"] = "booking.seat_taken",
                        ["seats"] = string.Join(", ", dupes),
                        ["name"] = resource.Name,
                        ["startTime"] = start.ToString("HH:mm"),
                    });
        }

        // Null means every check passed.
        return null;
    }
    public async Task<Result<IReadOnlyList<DepartureDto>>> GetDeparturesAsync(
        Guid resourceId, DateOnly date, CancellationToken ct)
    {
        var r = await db.BookableResources.AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == resourceId, ct);
        if (r is null)
            return Result<IReadOnlyList<DepartureDto>>.Fail(Errors.NotFound("Bookable resource", resourceId));

        // Timed arrangements only — same-day window vs the day's departures.
        if (r.IsAllDay || r.OpenFrom is not { } open || r.OpenTo is not { } close)
            return Result<IReadOnlyList<DepartureDto>>.Ok(Array.Empty<DepartureDto>());

        // With a null start time, rows that check out on this date never count here, unlike in
        // CheckHoldAsync.
        var booked = await DepartureBookings(resourceId, null, date, null)
            .Select(b => new
            {
                b.StartTime,
                b.EndTime,
                b.Units,
                b.SeatNos,
            })
            .ToListAsync(ct);

        // Each expanded pair is a start and end time. Bookings are then matched to a slot by exact
        // start time, so rows at other times count toward no slot.
        IReadOnlyList<DepartureDto> departures =
            Departure.Expand(r.Capacity, r.CycleMinutes, open, close)
                .Select(d =>
                {
                    (TimeOnly s, TimeOnly e) = d;
                    var forSlot = booked.Where(b => b.StartTime == s).ToList();
                    var bookedPax = forSlot.Sum(b => b.Units);
                    // Taken seats are gathered as a list and are not deduplicated.
                    var taken = forSlot.SelectMany(b => SeatList.Split(b.SeatNos)).ToList();
                    // The formatted start time also serves as the key for looking up the effective
                    // adult and junior prices.
                    var start = s.ToString("HH:mm");
                    var end = e.ToString("HH:mm");
                    return new DepartureDto(start, end,
                        Departure.Label(s, e, r.CycleMinutes), r.Capacity, bookedPax,
                        Math.Max(0, r.Capacity - bookedPax), Departure.SeatLabels(r.Capacity), taken,
                        Price.EffectiveFor(r.Price, r.VariablePrice, start, date),
                        Price.EffectiveFor(r.JuniorPrice, r.VariableJuniorPrice, start, date));
                })
                .ToList();

        return Result<IReadOnlyList<DepartureDto>>.Ok(departures);
    }
    /// <summary>
    /// Holds only the fields of the holding booking that Taken needs for its message and details.
    /// </summary>
    private sealed record Held(string Number, DateOnly CheckIn, DateOnly? CheckOut,
        TimeOnly? StartTime, TimeOnly? EndTime);

    // "Taken" wording — a timed booking names its departure time, a stay names its date range.
    private static Error Taken(BookableResource r, Held h)
    {
        // The time suffix is empty unless the resource runs in cycles and the hold has a start
        // time.
        var at = r.CycleMinutes > 0 && h.StartTime is { } t ? $" at {t:HH:mm}" : "";
        string msg = r.CycleMinutes > 0
            ? $"{r.Name} is already booked on {h.CheckIn:d MMM yyyy}{at}."
            : $"{r.Name} is already booked {h.CheckIn:d MMM yyyy} to {h.CheckOut:d MMM yyyy}.";

        // The details repeat the dates under both from/to and checkIn/checkOut keys, in ISO
        // yyyy-MM-dd form, whatever format the message uses.
        return new Error(ErrorKind.Conflict, msg, new Dictionary<string, object?>
        {
            ["code"] = "booking.held",
            ["number"] = h.Number,
            ["name"] = r.Name,
            ["from"] = h.CheckIn.ToString("yyyy-MM-dd"),
            ["to"] = h.CheckOut?.ToString("yyyy-MM-dd"),
            ["checkIn"] = h.CheckIn.ToString("yyyy-MM-dd"),
            ["checkOut"] = h.CheckOut?.ToString("yyyy-MM-dd"),
            ["startTime"] = h.StartTime?.ToString("HH:mm"),
        });
    }

    // A pending/confirmed booking occupies its departure from its first day up to — but not
    // including — the day it leaves. Rows checking out on the date still count when they carry
    // the same departure time as the one asked for.
    private IQueryable<Booking> DepartureBookings(Guid rid, Guid? excludeId, DateOnly date, TimeOnly? start) =>
        db.Bookings.AsNoTracking()
            .Where(b => b.ResourceId == rid && b.Id != excludeId && b.CheckIn <= date
                        && (b.Status == 0 || b.Status == 1 || b.Status == 2)
                        && (b.CheckOut == null || b.CheckOut > date
                            || (b.CheckOut == date && b.StartTime != null && start != null && b.StartTime == start)));
}
