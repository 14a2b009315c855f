/*
 * Creates a weekly series of bookings and checks a bookable resource for clashes.
 * CreateSeriesAsync runs CreateSeriesCoreAsync through UnitOfWork.InTransactionAsync. The core
 * validates the input, prepares the party and resource, and expands the series into weeks. It
 * checks each week with ClashAsync, then saves the bookings, posts any shared advance receipt, and
 * reloads each booking as a DTO. ClashAsync locks the resource before reading its live bookings,
 * then either counts seats or compares dates and times, and Taken words the conflict.
 */
using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BookingService : IBookingService
{
    /// <summary>
    /// Writes to the database and saves twice, so it is meant to be called through
    /// CreateSeriesAsync, which supplies the transaction.
    /// </summary>
    private async Task<Result<BookingSeriesResult>> CreateSeriesCoreAsync(
        CreateBookingSeries input, CancellationToken ct)
    {
        // A repeat of 1 is rejected, so a series always has at least two bookings.
        if (input.RepeatWeekly < 2 || input.RepeatWeekly > MaxWeeks)
            return Error.Validation($"A repeat is {2} to {MaxWeeks} weeks.");

        // A weekly repeat can't have a booking run a week or more past its own
        // check-in — it would collide with the next one.
        if (input.CheckOut is { } endDate
            && endDate.DayNumber - input.CheckIn.DayNumber >= 7)
            return Error.Validation("A weekly repeat needs each booking to be shorter than a week.");

        // The third prepared value is not needed here. The resource may be null, and a null
        // resource skips the clash check below.
        var prepared = await PrepareAsync(
            input.PartyId, input.ProductId, input.ResourceId,
            input.CheckIn, input.CheckOut, input.StartTime, input.EndTime,
            input.Units, input.Rate, ct);
        if (prepared.IsFailure) return prepared.Error;
        var (party, resource, _) = prepared.Value;

        // A null advance after normalizing means none is taken, and the advance steps below are
        // skipped.
        var normalized = AdvanceDesk.Normalize(input.Advance);
        if (normalized.IsFailure) return normalized.Error;
        var advance = normalized.Value;

        // Week i shifts both dates by 7·i days. For example, check-in 3 Mar, check-out 5 Mar and
        // RepeatWeekly 3 give 3–5, 10–12 and 17–19 Mar. A null check-out stays null.
        var weeks = Enumerable.Range(0, input.RepeatWeekly)
            .Select(i => (
                In: input.CheckIn.AddDays(7 * i),
                Out: input.CheckOut?.AddDays(7 * i)))
            .ToList();

        // Which of the weeks would collide with something already on the books.
        var clashing = new List<DateOnly>();
        if (resource is not null)
        {
            foreach (var w in weeks)
            {
                // self is null because none of these bookings exist yet, and seatNos is null, so a
                // departure here is checked by seat count only.
                var hit = await ClashAsync(resource, null, w.In, w.Out,
                    input.StartTime, input.EndTime, input.Units, null, ct);
                if (hit is not null) clashing.Add(w.In);
            }
        }

        // Back out before anything is written, so nothing is left half-done.
        if (clashing.Count > 0 && (!input.SkipClashes || clashing.Count == weeks.Count))
        {
            // Reached when any week clashes and either skipping is off or every week clashes,
            // since skipping all of them would leave an empty series.
            var dates = string.Join(", ", clashing.Select(d => d.ToString("dd MMM")));
            return new Error(
                ErrorKind.Conflict,
                $"These dates are already taken: {dates}. Leave them out or pick another time.",
                new Dictionary<string, object?>
                {
                    ["code"] = "booking.series_clash",
                    ["dates"] = string.Join(",", clashing.Select(d => d.ToString("yyyy-MM-dd"))),
                    ["list"] = dates,
                    // Names the room for the warning.
                    ["name"] = resource?.Name,
                });
        }

        // Matching on check-in date alone is enough, because the weeks are 7 days apart and their
        // dates never repeat.
        var made = weeks.Where(w => !clashing.Contains(w.In)).ToList();

        decimal[]? shares = null;
        if (advance is not null)
        {
            // Each booking costs Units × Rate, and the whole take is checked against that times
            // the number of weeks made. For example, 2 units at 50 over 3 weeks is checked as 300.
            var each = input.Units * input.Rate;
            var air = await _advance.ValidateTakeAsync(
                party, advance, each * made.Count, "repeat", ct);
            if (air is not null) return air.Value;

            // The advance is split over the bookings made, using the per-booking cost rounded to 2
            // places. A null result means it can't be shared and ends the call.
            shares = SeriesAdvance.Split(advance.Amount, made.Count, Math.Round(each, 2, MidpointRounding.AwayFromZero));
            if (shares is null)
                return Error.Validation("The advance is too small to share over these bookings. Take a bigger advance or fewer weeks.");
        }

        // One version-7 GUID marks every booking in the series.
        var seriesId = Guid.CreateVersion7();
        var bookings = new List<Booking>();
        foreach (var w in made)
        {
            // Each booking draws its own number, keyed by its own check-in date.
            var number = await _numbering.NextAsync("BKG", w.In, ct);
            // A timed booking (StartTime set) stores no check-out, even when the week has one.
            var bk = new Booking
            {
                Number = number,
                PartyId = party.Id,
                ProductId = input.ProductId,
                ResourceId = input.ResourceId,
                CheckIn = w.In,
                CheckOut = input.StartTime is null ? w.Out : null,
                StartTime = input.StartTime,
                EndTime = input.EndTime,
                Units = input.Units,
                Rate = input.Rate,
                Status = BookingStatus.Confirmed,
                Notes = input.Notes,
                SeriesId = seriesId,
            };
            _db.Bookings.Add(bk);
            bookings.Add(bk);
        }
        // The bookings are saved before the receipt is posted against them, and the second save
        // below stores what posting adds.
        await _db.SaveChangesAsync(ct);

        if (advance is not null)
        {
            var air = await _advance.PostSharedReceiptAsync(
                bookings.Cast<IHoldsAdvance>().ToList(), shares!, advance, "booking", ct);
            if (air.IsFailure) return air.Error;
            await _db.SaveChangesAsync(ct);
        }

        var dtos = new List<BookingDto>();
        foreach (var bk in bookings)
        {
            // Each booking is read back untracked to build its DTO, so a series of n weeks makes n
            // rounds of queries.
            var dto = await GetDtoAsync(bk.Id, ct);
            if (dto.IsFailure) return dto.Error;
            dtos.Add(dto.Value);
        }

        // clashing lists the skipped dates and is empty when every week was made.
        return Result.Success(new BookingSeriesResult(seriesId, dtos, clashing));
    }

    public Task<Result<BookingSeriesResult>> CreateSeriesAsync(CreateBookingSeries input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync<Result<BookingSeriesResult>>(_db, token => CreateSeriesCoreAsync(input, token), ct);

    // One transaction for the whole series: a failure part-way cancels none of them.
    public Task<Result<SeriesCancelResult>> CancelSeriesRestAsync(
        Guid id, AdvanceDecision? advance, CancellationToken ct)
        => UnitOfWork.InTransactionAsync<Result<SeriesCancelResult>>(_db, token => CancelSeriesAsync(id, advance, token), ct);

    /// <summary>
    /// Each lookup holds at most one name, so the shared ToDto can be used for a single booking.
    /// </summary>
    private async Task<Result<BookingDto>> GetDtoAsync(Guid id, CancellationToken ct)
    {
        var b = await _db.Bookings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (b is null) return Error.NotFound("Booking not found.");
        var parties = await _db.Parties.AsNoTracking().Where(p => p.Id == b.PartyId).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var products = await _db.Products.AsNoTracking().Where(p => p.Id == b.ProductId).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var resources = b.ResourceId is { } rid
            ? await _db.BookableResources.AsNoTracking().Where(r => r.Id == rid).ToDictionaryAsync(r => r.Id, r => r.Name, ct)
            : new Dictionary<Guid, string>();
        return Result.Success(ToDto(b, parties, products, resources));
    }

    /// <summary>
    /// A missing party or product name becomes "", and a missing resource name becomes null. The
    /// amount is Units × Rate.
    /// </summary>
    private static BookingDto ToDto(Booking b, IReadOnlyDictionary<Guid, string> parties,
        IReadOnlyDictionary<Guid, string> products, IReadOnlyDictionary<Guid, string> resources) =>
        new(b.Id, b.Number, b.PartyId, parties.GetValueOrDefault(b.PartyId, ""),
            b.ProductId, products.GetValueOrDefault(b.ProductId, ""),
            b.ResourceId, b.ResourceId is { } r ? resources.GetValueOrDefault(r) : null,
            b.CheckIn, b.CheckOut, b.Units, b.Rate, b.Units * b.Rate, b.Status,
            b.Notes, b.SalesInvoiceId, b.StartTime, b.EndTime, b.AdvanceRemaining, null, b.SeatNos, b.SeriesId);

    // A booking already holding a resource, as read for a clash check.
    private sealed record Held(string Number, DateOnly CheckIn, DateOnly? CheckOut,
        TimeOnly? StartTime, TimeOnly? EndTime);

    /// <summary>
    /// Null when <paramref name="resource"/> is free for this booking, else the clash. A shared
    /// departure is sold by the seat: the seats left and the seat numbers asked for are checked.
    /// Anything else may not overlap a live booking: a stay holds check-in up to (not including)
    /// check-out, a day without check-out holds that day, and two slots on one day clash only
    /// when their times overlap.
    /// </summary>
    private async Task<Error?> ClashAsync(BookableResource resource, Guid? self, DateOnly checkIn, DateOnly? checkOut,
        TimeOnly? startTime, TimeOnly? endTime, decimal units, string? seatNos, CancellationToken ct)
    {
        // Two requests for the same resource queue here, so both cannot pass before either is saved.
        await UnitOfWork.LockDocumentAsync(_db, "booking-resource", resource.Id, ct);
        var rid = resource.Id;
        // Only Reserved, Confirmed and CheckedIn bookings hold the resource, and self is left out
        // so a booking never clashes with itself. The query is not run until it is narrowed below.
        var live = _db.Bookings.AsNoTracking()
            .Where(b => b.ResourceId == rid && b.Id != self
                        && (b.Status == BookingStatus.Reserved || b.Status == BookingStatus.Confirmed
                            || b.Status == BookingStatus.CheckedIn));

        // For a departure, only bookings on the same day at the same start time share its seats.
        if (IsDeparture(resource, startTime))
        {
            var others = await live.Where(b => b.CheckIn == checkIn && b.StartTime == startTime)
                .Select(b => new { b.Units, b.SeatNos }).ToListAsync(ct);
            // For example, with capacity 40, 38 seats already booked and 3 asked for, 41 > 40, so
            // the error reports 2 left.
            var booked = others.Sum(b => b.Units);
            if (booked + units > resource.Capacity)
            {
                var left = Math.Max(0, resource.Capacity - booked);
                return Error.Conflict($"Only {left:0.##} seats left on this departure.",
                    new Dictionary<string, object> { ["code"] = "booking.seats_full", ["left"] = left, ["capacity"] = resource.Capacity });
            }
            // Seat numbers match without regard to case, so "a1" and "A1" are the same seat.
            var taken = others.SelectMany(b => SeatList.Split(b.SeatNos)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Any requested seat already listed by another booking on this departure is a clash.
            var dupes = SeatList.Split(seatNos).Where(taken.Contains).ToList();
            return dupes.Count == 0 ? null
                : Error.Conflict($"Seat {string.Join(", ", dupes)} is already taken on this departure.",
                    new Dictionary<string, object> { ["code"] = "booking.seat_taken", ["seats"] = string.Join(", ", dupes) });
        }

        // end is exclusive. With no check-out, or one not after check-in, the booking holds one
        // day, so a check-in of 3 Mar gives an end of 4 Mar.
        var end = checkOut is { } co && co > checkIn ? co : checkIn.AddDays(1);
        // A held stay overlaps when it starts before end and leaves after checkIn. A held single
        // day overlaps when it falls in [checkIn, end). For example, a 3–5 Mar request meets a 4
        // Mar day booking because 4 < 5 and 4 ≥ 3.
        var held = await live
            .Where(b => b.CheckIn < end
                        && (b.CheckOut != null && b.CheckOut > b.CheckIn ? b.CheckOut > checkIn : b.CheckIn >= checkIn))
            .OrderBy(b => b.CheckIn).ThenBy(b => b.StartTime)
            .Select(b => new Held(b.Number, b.CheckIn, b.CheckOut, b.StartTime, b.EndTime))
            .ToListAsync(ct);
        // A date overlap is a clash unless both bookings have times, in which case only
        // overlapping times clash. So a stay always clashes with a timed slot on its days.
        var clash = held.FirstOrDefault(h =>
            startTime is not { } s || endTime is not { } e || h.StartTime is not { } hs || h.EndTime is not { } he
            || BookingSlot.Overlaps(s, e, hs, he));
        // Only the earliest held booking, by check-in and then start time, is reported.
        return clash is null ? null : Taken(resource, clash);
    }

    // "Taken" wording: a timed booking names its time, a stay names its dates.
    private static Error Taken(BookableResource r, Held h)
    {
        // A stay with no check-out is shown as ending the next day, matching the one day it holds
        // in ClashAsync.
        var when = h.StartTime is { } t
            ? $"on {h.CheckIn:d MMM yyyy} at {t:HH:mm}"
            : $"{h.CheckIn:d MMM yyyy} to {h.CheckOut ?? h.CheckIn.AddDays(1):d MMM yyyy}";
        return Error.Conflict($"{r.Name} is already booked {when} (booking {h.Number}).",
            new Dictionary<string, object> { ["code"] = "booking.held", ["number"] = h.Number, ["name"] = r.Name });
    }
}
