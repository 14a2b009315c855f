using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Catalog;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Common.Search;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Identity;
using BusinessPlatform.Domain.Sales;
using BusinessPlatform.Domain.Stock;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class BookingService : IBookingService
{
    private async Task<Result<BookingSeriesResult>> CreateSeriesCoreAsync(
        CreateBookingSeries input, CancellationToken ct)
    {
        // A repeat has at least 2 weeks. One week is a plain booking.
        if (input.RepeatWeekly < 2 || input.RepeatWeekly > MaxWeeks)
            return Error.Validation($"A repeat is {2} to {MaxWeeks} weeks.");

        // A weekly repeat can't have a booking run a week or more past its own
        // check-in — it would collide with the next one.
        if (input.CheckOut is { } endDate
            && endDate.DayNumber - input.CheckIn.DayNumber >= 7)
            return Error.Validation("A weekly repeat needs each booking to be shorter than a week.");

        var prepared = await PrepareAsync(
            input.PartyId, input.ProductId, input.ResourceId,
            input.CheckIn, input.CheckOut, input.StartTime, input.EndTime,
            input.Units, input.Rate, ct);
        if (prepared.IsFailure) return prepared.Error;
        var (party, resource, _) = prepared.Value;

        var normalized = AdvanceDesk.Normalize(input.Advance);
        if (normalized.IsFailure) return normalized.Error;
        var advance = normalized.Value;

        // Week i is shifted by 7·i days, so a check-in of 3 Mar over three weeks gives 3, 10 and
        // 17 Mar; the check-out, if there is one, moves by the same days.
        var weeks = Enumerable.Range(0, input.RepeatWeekly)
            .Select(i => (
                In: input.CheckIn.AddDays(7 * i),
                Out: input.CheckOut?.AddDays(7 * i)))
            .ToList();

        // Which of the weeks would collide with something already on the books.
        var clashing = new List<DateOnly>();
        // With no resource there is nothing to collide with, so every week is kept.
        if (resource is not null)
        {
            foreach (var w in weeks)
            {
                var hit = await ClashAsync(resource, null, w.In, w.Out,
                    input.StartTime, input.EndTime, input.Units, null, ct);
                if (hit is not null) clashing.Add(w.In);
            }
        }

        // Back out before anything is written, so nothing is left half-done.
        if (clashing.Count > 0 && (!input.SkipClashes || clashing.Count == weeks.Count))
        {
            // The short "dd MMM" list is for the message. The ISO dates in "dates" are for callers
            // that parse them.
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

        // Only weeks that didn't clash are written. The skipped dates still go back in the result,
        // so the caller can show what was left out.
        var made = weeks.Where(w => !clashing.Contains(w.In)).ToList();

        decimal[]? shares = null;
        if (advance is not null)
        {
            var each = input.Units * input.Rate;
            // The advance is checked against the whole series at once: 2 units at 40 over 3 kept
            // weeks is 240.
            var air = await _advance.ValidateTakeAsync(
                party, advance, each * made.Count, "repeat", ct);
            if (air is not null) return air.Value;

            // Each booking is priced at Units × Rate, rounded to 2 places away from zero, so 3 ×
            // 12.345 = 37.035 becomes 37.04. A null result means the advance can't be split across
            // this many bookings.
            shares = SeriesAdvance.Split(advance.Amount, made.Count, Math.Round(each, 2, MidpointRounding.AwayFromZero));
            if (shares is null)
                return Error.Validation("The advance is too small to share over these bookings. Take a bigger advance or fewer weeks.");
        }

        var seriesId = Guid.CreateVersion7();
        var bookings = new List<Booking>();
        foreach (var w in made)
        {
            // Each booking gets its own number, drawn against its own check-in date.
            var number = await _numbering.NextAsync("BKG", w.In, ct);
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
                Status = BookingStatus.Open,
                Notes = input.Notes,
                SeriesId = seriesId,
            };
            _db.Bookings.Add(bk);
            bookings.Add(bk);
        }
        // The bookings are stored before the shared receipt is posted against them.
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
            var dto = await GetDtoAsync(bk.Id, ct);
            if (dto.IsFailure) return dto.Error;
            dtos.Add(dto.Value);
        }

        return Result.Success(new BookingSeriesResult(seriesId, dtos, clashing));
    }

    public async Task<Result<SeriesCancelResult>> CancelSeriesRestAsync(
        Guid id, AdvanceDecision? advance, CancellationToken ct)
    {
        // All the checks and writes for the cancel run inside one transaction.
        return await UnitOfWork.InTransactionAsync(_db, async token =>
        {
            var booking = await _db.Bookings.FirstOrDefaultAsync(x => x.Id == id, token);
            if (booking is null) return Error.NotFound("Booking not found.");
            if (booking.SeriesId is null) return Error.Validation("This booking isn't part of a repeat.");
            if (booking.Status == BookingStatus.Cancelled)
                return Error.Conflict("This booking is already cancelled.");
            if (booking.RefundedAt is not null)
                return Error.Conflict("This advance was refunded. Put it back first, then cancel.");
            if (booking.SalesInvoiceId is not null)
                return Error.Conflict("Open this invoice in Sales to correct it.");
            // Only stays with a check-out can run on. Hourly bookings carry a time and no
            // check-out.
            if (booking.CheckOut is null)
                return Error.Validation("Only a stay that runs into another runs on. An hourly booking doesn't.");

            var resource = booking.ResourceId is { } rid
                ? await _db.BookableResources.FirstOrDefaultAsync(r => r.Id == rid, token)
                : null;
            // Event resources are not rooms, so cancelling frees nothing on them.
            if (resource is null || resource.Kind == ResourceKind.Event)
                return Error.Validation("This repeat isn't on a room, so there is nothing to free up.");

            // Only later, still-open, nightly bookings of the same series are picked up, shortest
            // stay first.
            var rest = await _db.Bookings
                .Where(x => x.SeriesId == booking.SeriesId
                         && x.Id != booking.Id
                         && x.Status != BookingStatus.Cancelled
                         && x.CheckIn > booking.CheckIn
                         && x.CheckOut != null
                         && x.StartTime == null)
                .OrderBy(x => x.CheckOut!.Value.DayNumber - x.CheckIn.DayNumber)
                .ToListAsync(token);

            // The stay is counted in nights: check-in on the 1st and check-out on the 4th is 3.
            var stay = booking.CheckOut.Value.DayNumber - booking.CheckIn.DayNumber;
            // The floor is the latest check-out among the rest. With none left it is 0, so every
            // length passes the filter below.
            var floor = rest.Select(x => x.CheckOut!.Value.DayNumber).DefaultIfEmpty(0).Max();

            // The full stay is tried first, then one night shorter. A length is kept only if it is
            // at least the floor.
            var wanted = new[] { stay, stay - 1 }.Where(n => n >= floor).Distinct().ToList();

            var kept = stay;
            var cancelling = rest;
            foreach (var n in wanted)
            {
                var tried = rest.Where(x => x.CheckOut!.Value.DayNumber <= booking.CheckIn.DayNumber + n)
                    .ToList();

                var (clash, _) = await FirstClashAsync(resource, token);
                if (clash is not null) continue;

                foreach (var r in tried) r.Status = BookingStatus.Cancelled;
                rest = tried;
                kept = n;
                cancelling = rest.Where(x => !tried.Contains(x)).ToList();
                break;
            }

            var droppedNights = stay - kept;
            // A refund is needed only while an advance is held and hasn't been refunded yet.
            var refund = booking.RefundedAt is null && booking.AdvanceAmount > 0m;
            // Nothing has been written yet, so the caller can ask the guest and call again with a
            // decision.
            if (refund && advance is null)
                return new Error(
                    ErrorKind.Conflict,
                    StayMath.RefundQuestion(droppedNights, booking.AdvanceAmount, cancelling.Count),
                    new Dictionary<string, object?>
                    {
                        ["code"] = "booking.advance_decision_required",
                        ["advanceRemaining"] = booking.AdvanceRemaining,
                    });

            BookingAdvance? choice = null;
            if (refund && advance is not null)
            {
                var normalized = AdvanceDesk.Normalize(advance);
                if (normalized.IsFailure) return normalized.Error;
                choice = normalized.Value;
            }

            // The split depends on how many nights were dropped and whether a refund choice was
            // made.
            var decision = StayMath.Split(booking.AdvanceAmount, droppedNights, choice is not null);

            if (booking.AdvanceAmount > 0m)
            {
                // The advance kept covers the remaining nights at the booking's rate, as
                // KeepRemaining × Rate.
                booking.ConsumeAdvanceTo(
                    decision.KeepRemaining * booking.Rate, bust: !refund, except: choice?.Kind);
                // The stay is shortened to the length that was kept.
                booking.CheckOut = booking.CheckIn.AddDays(kept);
            }

            await _db.SaveChangesAsync(token);

            Result<AdvanceOutcome>? outcome = null;
            if (refund)
            {
                // The refund runs after the trimmed booking is saved, so it sees the new amounts.
                outcome = await _advance.RefundAsync(booking, choice!, "booking", user: null);
                if (outcome.IsFailure) return outcome.Error;
                if (decision.OfferContinue)
                    await _db.SaveChangesAsync(token);
            }

            // The booking is marked cancelled last, after any refund has been recorded.
            booking.Status = BookingStatus.Cancelled;
            await _db.SaveChangesAsync(token);

            var dto = await GetDtoAsync(booking.Id, token);
            if (dto.IsFailure) return dto.Error;

            var listed = new BookingDto[cancelling.Count];
            for (var i = 0; i < cancelling.Count; i++)
            {
                var cancelled = await GetDtoAsync(cancelling[i].Id, token);
                if (cancelled.IsFailure) return cancelled.Error;
                listed[i] = cancelled.Value;
            }

            // The cast gives the lambda one return type alongside the Error returns above.
            return (Result<SeriesCancelResult>)new SeriesCancelResult(
                dto.Value with { AdvanceOutcome = outcome?.Value },
                cancelling.Count,
                listed,
                booking.SeriesId!.Value);
        }, ct);
    }

    public async Task<Result<IReadOnlyList<DepartureDto>>> DeparturesAsync(
        Guid resourceId, DateOnly date, CancellationToken ct)
    {
        // Fetch the party and product names once, not per booking.
        var rows = await _db.Bookings.AsNoTracking()
            .Where(b => b.ResourceId == resourceId
                     && (b.SalesInvoiceId == null || b.RefundedAt != null)
                     && b.SeatNos == null
                     && b.Status != BookingStatus.Cancelled
                     && b.CheckOut == date)
            .OrderBy(b => b.StartTime)
            .ThenByDescending(b => b.CreatedAt)
            .Select(b => new
            {
                b.Id, b.PartyId, b.ProductId, b.StartTime, b.EndTime,
                b.AdvanceRemaining, Units = b.Units * b.Rate,
            })
            .ToListAsync(ct);

        // Repeated party ids do no harm here, because Contains matches each one once.
        var partyIds = rows.Select(r => r.PartyId).ToList();
        var parties = await _db.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        var productIds = rows.Select(r => r.ProductId).Distinct().ToList();
        var products = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        IReadOnlyList<DepartureDto> dtos = rows.Select(r => new DepartureDto(
            r.Id,
            parties.GetValueOrDefault(r.PartyId) ?? "",
            products.GetValueOrDefault(r.ProductId) ?? "",
            r.StartTime, r.EndTime, r.AdvanceRemaining, r.Units)).ToList();
        return Result.Success(dtos);
    }

    private async Task<Result<BookingDto>> GetDtoAsync(Guid id, CancellationToken ct)
    {
        // This is an untracked read, so it sees only what has been saved. That is why every DTO is
        // built after SaveChangesAsync.
        var b = await _db.Bookings.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, ct);
        if (b is null) return Error.NotFound("Booking not found.");
        // Single-entry dictionaries let this lookup share ToDto with paths that pass many names at
        // once.
        var parties = await _db.Parties.AsNoTracking().Where(p => p.Id == b.PartyId).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var products = await _db.Products.AsNoTracking().Where(p => p.Id == b.ProductId).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // A booking with no resource gets an empty map, and its room name comes out null.
        var resources = b.ResourceId is { } rid
            ? await _db.BookableResources.AsNoTracking().Where(r => r.Id == rid).ToDictionaryAsync(r => r.Id, r => r.Name, ct)
            : new Dictionary<Guid, string>();
        return Result.Success(ToDto(b, parties, products, resources));
    }

    /// <summary>
    /// A missing party or product name becomes "", but a missing room name stays null.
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
}
