using BusinessPlatform.Application;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Domain.Booking;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Hotel / lodge / guest-house / club room, table &amp; space bookings. A
/// <see cref="BookableResource"/> is something bookable — a room (<b>Room</b>), a shared
/// dorm or felucca, or a <b>shared departure</b> like a safari (<b>Fleet</b>), an event
/// <b>Hall</b>, a <b>Court</b>, a coaching/study <b>Chair</b>; one type, one module. The
/// rules live here, not in the client:
///
/// • a booking is <b>capacity-bounded</b>: a shared departure (a resource of a shared
///   type with <c>Capacity &gt; 1</c> and a <c>StartTime</c>) is a slot sold by the seat,
///   and every booking on a resource is checked for clashes before it is made.
/// • a timed booking that is not a shared departure must agree with its length: the
///   hours between start and end are the units invoiced.
/// • <b>seats</b> (<see cref="Booking.SeatNos"/>): a shared booking may name the
///   specific seats it asks for; the selection must match <c>Units</c>.
/// • the optional advance is validated before the booking is made and posted as a
///   receipt against the booking once it exists.
/// </summary>
public sealed partial class BookingService : IBookingService
{
    private readonly AppDbContext _db;
    private readonly INumberingService _numbering;
    private readonly ICurrentUser _currentUser;
    private readonly IEntitlementService _entitlements;
    private readonly ISalesService _sales;
    private readonly IPaymentService _payments;
    private readonly IPartyService _parties;
    private readonly IUserPermissions _permissions;
    private readonly AdvanceDesk _advance;

    // Sanity ceilings — a fat-fingered number should be an error, not a 50,000-line
    // invoice.
    private const int MaxExtraLines = 100;
    private const int MinWeeks = 2;
    private const int MaxWeeks = 12;

    public BookingService(AppDbContext db, INumberingService numbering, ICurrentUser currentUser, IEntitlementService entitlements, ISalesService sales, IPaymentService payments, IPartyService parties, IUserPermissions permissions)
    {
        _db = db;
        _numbering = numbering;
        _currentUser = currentUser;
        _entitlements = entitlements;
        _sales = sales;
        _payments = payments;
        _parties = parties;
        _permissions = permissions;
        _advance = new AdvanceDesk(db, payments, parties, currentUser, permissions);
    }

    private async Task<Result> EnsureFeatureAsync(CancellationToken ct)
        => await _entitlements.HasFeatureAsync(_currentUser.UserId, "services", ct)
            ? Result.Success()
            : Result.Failure(Error.Forbidden("Booking is not included in your current plan."));

    public async Task<IReadOnlyList<ResourceDto>> ListResourcesAsync(bool activeOnly, CancellationToken ct)
    {
        var query = _db.BookableResources.AsNoTracking();
        if (activeOnly) query = query.Where(r => r.IsActive);
        var list = await query.OrderBy(r => r.Name).ToListAsync(ct);
        return list.Select(r => new ResourceDto(r.Id, r.Code, r.Name, r.Type, r.Capacity, r.Rate, r.IsActive)).ToList();
    }

    public Task<Result<ResourceDto>> CreateResourceAsync(SaveResource input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync<Result<ResourceDto>>(_db, token => CreateResourceCoreAsync(input, token), ct);

    private async Task<Result<ResourceDto>> CreateResourceCoreAsync(SaveResource input, CancellationToken ct)
    {
        var featureError = await EnsureFeatureAsync(ct);
        if (featureError.IsFailure) return featureError.Error;
        if (string.IsNullOrWhiteSpace(input.Name)) return Error.Validation("Resource name is required.");

        // A blank code numbers itself — the same convention as parties and products.
        var code = string.IsNullOrWhiteSpace(input.Code)
            ? await _numbering.NextAsync("RES", DateOnly.FromDateTime(DateTime.UtcNow), ct)
            : input.Code.Trim();

        // The duplicate check compares the trimmed code exactly. Codes that differ only by case or
        // inner spacing are not caught here.
        if (await _db.BookableResources.AnyAsync(r => r.Code == code, ct))
            return Error.Conflict($"A resource with code '{code}' already exists.");

        var res = new BookableResource
        {
            Code = code,
            Name = input.Name.Trim(),
            Type = input.Type,
            Capacity = Math.Max(1, input.Capacity),
            Rate = input.Rate,
            IsActive = input.IsActive
        };
        _db.BookableResources.Add(res);
        await _db.SaveChangesAsync(ct);
        return Result.Success(new ResourceDto(res.Id, res.Code, res.Name, res.Type, res.Capacity, res.Rate, res.IsActive));
    }

    public async Task<Result<ResourceDto>> UpdateResourceAsync(Guid id, SaveResource input, CancellationToken ct)
    {
        var featureError = await EnsureFeatureAsync(ct);
        if (featureError.IsFailure) return featureError.Error;
        var res = await _db.BookableResources.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (res is null) return Error.NotFound("Resource not found.");
        if (string.IsNullOrWhiteSpace(input.Name)) return Error.Validation("Resource name is required.");

        res.Name = input.Name.Trim();
        res.Type = input.Type;
        // The same capacity floor applies on update. Lowering a resource to 1 turns later bookings
        // on it back into ordinary ones. The code is not editable here; it keeps whatever it was
        // created with.
        res.Capacity = Math.Max(1, input.Capacity);
        res.Rate = input.Rate;
        res.IsActive = input.IsActive;
        await _db.SaveChangesAsync(ct);
        return Result.Success(new ResourceDto(res.Id, res.Code, res.Name, res.Type, res.Capacity, res.Rate, res.IsActive));
    }

    public async Task<Result> DeleteResourceAsync(Guid id, CancellationToken ct)
    {
        var res = await _db.BookableResources.FirstOrDefaultAsync(r => r.Id == id, ct);
        if (res is null) return Result.Failure(Error.NotFound("Resource not found."));
        _db.BookableResources.Remove(res);
        await _db.SaveChangesAsync(ct);
        return Result.Success();
    }

    public async Task<IReadOnlyList<BookingDto>> ListBookingsAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Every booking whose check-in falls in the requested range.
        var lo = from;
        var hi = to;
        var rows = await _db.Bookings.AsNoTracking()
            .Where(x => x.CheckIn >= lo && x.CheckIn <= hi)
            .OrderBy(x => x.CheckIn)
            .ToListAsync(ct);
        // Returning early avoids three lookups with empty id lists.
        if (rows.Count == 0) return Array.Empty<BookingDto>();

        var partyIds = rows.Select(r => r.PartyId).Distinct().ToList();
        var productIds = rows.Select(r => r.ProductId).Distinct().ToList();
        var resIds = rows.Where(r => r.ResourceId.HasValue).Select(r => r.ResourceId!.Value).Distinct().ToList();

        var parties = await _db.Parties.AsNoTracking()
            .Where(p => partyIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var products = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        // Bookings without a resource add no ids. When none have one, the resource query is
        // skipped and an empty map is used.
        var resources = resIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.BookableResources.AsNoTracking()
                .Where(r => resIds.Contains(r.Id)).ToDictionaryAsync(r => r.Id, r => r.Name, ct);

        return rows.Select(b => ToDto(b, parties, products, resources)).ToList();
    }

    public Task<Result<BookingDto>> CreateBookingAsync(CreateBooking input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync<Result<BookingDto>>(_db, token => CreateBookingCoreAsync(input, token), ct);

    private async Task<Result<BookingDto>> CreateBookingCoreAsync(CreateBooking input, CancellationToken ct)
    {
        var prepared = await PrepareAsync(input.PartyId, input.ProductId, input.ResourceId,
            input.CheckIn, input.CheckOut, input.StartTime, input.EndTime, input.Units, input.Rate, ct);
        if (prepared.IsFailure) return prepared.Error;
        var (party, resource, shared) = prepared.Value;

        var wanted = SeatList.For(shared, input.SeatNos, input.Units);
        if (wanted.IsFailure) return wanted.Error;

        // A null advance means none was asked for; Normalize may still reject a malformed one
        // before any other work.
        var adv = AdvanceDesk.Normalize(input.Advance);
        if (adv.IsFailure) return adv.Error;

        // Validated up front so a bad advance cannot strand a half-made booking.
        if (adv.Value is not null)
        {
            // The amount checked against is the booking total, Units times Rate. For example, 3
            // nights at 50 gives 150. The check runs before anything is saved, so a failure leaves
            // nothing behind.
            var bad = await _advance.ValidateTakeAsync(party, adv.Value, input.Units * input.Rate, "booking", ct);
            if (bad is { } advanceError) return advanceError;
        }

        // Bookings with no resource skip the clash check entirely; only a named resource can be
        // double-booked.
        if (resource is not null)
        {
            var clash = await ClashAsync(resource, null, input.CheckIn, input.CheckOut, input.StartTime, input.EndTime, input.Units, wanted.Value, ct);
            if (clash is { } clashError) return clashError;
        }

        var booking = new Booking
        {
            Number = await _numbering.NextAsync("BKG", input.CheckIn, ct),
            PartyId = party.Id,
            ProductId = input.ProductId,
            ResourceId = input.ResourceId,
            CheckIn = input.CheckIn,
            CheckOut = input.StartTime is null ? input.CheckOut : null,
            StartTime = input.StartTime,
            EndTime = input.EndTime,
            Units = input.Units,
            Rate = input.Rate,
            Status = BookingStatus.Confirmed,
            Notes = input.Notes,
            SeatNos = wanted.Value
        };
        _db.Bookings.Add(booking);
        // This save must come before the advance receipt, because the receipt is posted against a
        // booking that already exists. If the receipt then fails, the transaction in
        // CreateBookingAsync is what keeps the booking from standing alone.
        await _db.SaveChangesAsync(ct);

        // The advance lands on the booking AFTER the booking exists, so the receipt is
        // the booking's own entry.
        if (adv.Value is not null)
        {
            var advanceReceipt = await _advance.PostReceiptAsync(booking, adv.Value, "booking", ct);
            if (advanceReceipt.IsFailure) return advanceReceipt.Error;
            await _db.SaveChangesAsync(ct);
        }

        // The result is read back by id so the returned dto reflects what was saved, including the
        // advance receipt.
        return await GetDtoAsync(booking.Id, ct);
    }

    /// <summary>
    /// Everything about a booking that does not involve a seat or an advance: the
    /// feature, the units/rate/dates, the resource, the party and the catalogued service.
    /// </summary>
    private async Task<Result<(Party party, BookableResource? resource, bool shared)>> PrepareAsync(
        Guid? partyId, Guid productId, Guid? resourceId, DateOnly checkIn, DateOnly? checkOut,
        TimeOnly? startTime, TimeOnly? endTime, decimal units, decimal rate, CancellationToken ct)
    {
        var featureError = await EnsureFeatureAsync(ct);
        if (featureError.IsFailure) return featureError.Error;
        // Units are nights, seats or hours depending on the booking. Zero or a negative value is
        // refused in every case.
        if (units <= 0) return Error.Validation("Units (nights/seats) must be greater than zero.");
        if (rate < 0) return Error.Validation("Rate cannot be negative.");
        // A check-out equal to check-in is allowed; only an earlier date is refused.
        if (checkOut is { } co && co < checkIn)
            return Error.Validation("Check-out cannot be before check-in.");

        BookableResource? resource = null;
        if (resourceId is { } rid)
        {
            // The resource is read without tracking, so the booking flow reads it but never
            // changes it.
            resource = await _db.BookableResources.AsNoTracking().FirstOrDefaultAsync(r => r.Id == rid, ct);
            if (resource is null) return Error.Validation("Resource not found.");
        }

        // Shared is decided here, once. It picks which slot rules apply, and it is passed on to
        // the seat list, so a departure and a plain timed booking are never validated the same
        // way.
        var shared = IsDeparture(resource, startTime);
        var slot = shared
            ? BookingSlot.ValidateDeparture(checkIn, checkOut, startTime, endTime, units)
            : BookingSlot.Validate(checkIn, checkOut, startTime, endTime);
        if (slot is not null) return Error.Validation(slot);

        // The times and the booked length must agree: reserving 15:00–17:00 but
        // invoicing three hours is how a queried bill is born.
        if (!shared && startTime is { } st && endTime is { } et && units != BookingSlot.Hours(st, et))
            return Error.Validation($"This slot is {BookingSlot.Hours(st, et):0.##} hours long, but the booking says {units:0.####}. Check the times and book again.");

        // With no party given, the booking falls to the system walk-in party. If that party is
        // missing too, the booking is refused.
        var party = partyId is { } pid
            ? await _db.Parties.FirstOrDefaultAsync(p => p.Id == pid, ct)
            : await _db.Parties.FirstOrDefaultAsync(p => p.IsSystemWalkIn, ct);
        if (party is null) return Error.Validation("Party not found.");

        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == productId, ct);
        // The product must exist and be a service; a stock item cannot be booked.
        if (product is null || !product.IsService)
            return Error.Validation("Pick a bookable service item.");

        return Result.Success((party, resource, shared));
    }

    /// <summary>
    /// A shared departure: a <b>Fleet</b> or <b>Court</b> resource with seats to give and
    /// a <c>StartTime</c> (the boarding point) — a safari, one departure for many guests.
    /// </summary>
    private static bool IsDeparture(BookableResource? r, TimeOnly? startTime)
        => r is { Capacity: > 1, Type: ResourceType.Vehicle or ResourceType.Field } && startTime is not null;

    // Status changes run in a transaction holding the booking's document lock.
    public Task<Result<BookingDto>> UpdateBookingStatusAsync(Guid id, BookingStatus status, CancellationToken ct, AdvanceDecision? advance = null)
        => UnitOfWork.InTransactionAsync<Result<BookingDto>>(_db, async token =>
        {
            // The lock is taken inside the transaction and before the status logic runs, so two
            // status changes on the same booking queue behind each other instead of both reading
            // the old status.
            await UnitOfWork.LockDocumentAsync(_db, "booking", id, token);
            return await UpdateBookingStatusCoreAsync(id, status, advance, token);
        }, ct);

    private async Task<Result<BookingDto>> UpdateBookingStatusCoreAsync(Guid id, BookingStatus status, AdvanceDecision? advance, CancellationToken ct)
    {
        var featureError = await EnsureFeatureAsync(ct);
        if (featureError.IsFailure) return featureError.Error;
        var booking = await _db.Bookings.FirstOrDefaultAsync(b => b.Id == id, ct);
        if (booking is null) return Error.NotFound("Booking not found.");
        if (BookingTransitions.Refusal(booking.Status, status) is { } refusal) return Error.Validation(refusal);

        // Re-opening puts the booking back on its resource, so it must still be free.
        if (status == BookingStatus.Reserved && booking.Status != status && booking.ResourceId is { } rid)
        {
            var resource = await _db.BookableResources.AsNoTracking().FirstOrDefaultAsync(r => r.Id == rid, ct);
            if (resource is not null
                && await ClashAsync(resource, booking.Id, booking.CheckIn, booking.CheckOut, booking.StartTime, booking.EndTime, booking.Units, booking.SeatNos, ct) is { } clash)
                return clash;
        }

        // A no-show or cancellation settles a held advance as the desk decided; with no decision
        // the advance stays on the customer's account.
        AdvanceOutcome? outcome = null;
        if (status is BookingStatus.Cancelled or BookingStatus.NoShow && advance is not null && booking.AdvanceRemaining > 0m)
        {
            var settled = await _advance.SettleAsync(booking, advance, "booking", ct);
            if (settled.IsFailure) return settled.Error;
            outcome = settled.Value;
        }

        booking.Status = status;
        await _db.SaveChangesAsync(ct);
        var dto = await GetDtoAsync(booking.Id, ct);
        if (dto.IsFailure) return dto.Error;
        return dto.Value with { AdvanceOutcome = outcome };
    }

    // Edits run under the same document lock as status changes.
    public Task<Result<BookingDto>> UpdateBookingAsync(Guid id, UpdateBooking input, CancellationToken ct)
        => UnitOfWork.InTransactionAsync<Result<BookingDto>>(_db, async token =>
        {
            await UnitOfWork.LockDocumentAsync(_db, "booking", id, token);
            return await UpdateBookingCoreAsync(id, input, token);
        }, ct);

    private async Task<Result<BookingDto>> UpdateBookingCoreAsync(Guid id, UpdateBooking input, CancellationToken ct)
    {
        var booking = await _db.Bookings.FirstOrDefaultAsync(b => b.Id == id, ct);
        if (booking is null) return Error.NotFound("Booking not found.");
        if (booking.SalesInvoiceId is not null
            || booking.Status is BookingStatus.CheckedOut or BookingStatus.Cancelled or BookingStatus.NoShow)
            return Error.Validation("Only an open booking can be changed.");

        // A field left out keeps what the booking has; the dates, times and rate are always sent.
        var units = input.Units ?? booking.Units;
        var resourceId = input.ResourceId ?? booking.ResourceId;
        var prepared = await PrepareAsync(input.PartyId ?? booking.PartyId, booking.ProductId, resourceId,
            input.CheckIn, input.CheckOut, input.StartTime, input.EndTime, units, input.Rate, ct);
        if (prepared.IsFailure) return prepared.Error;
        var (party, resource, shared) = prepared.Value;

        // The advance was taken from this customer, so it stays with them.
        if (party.Id != booking.PartyId && booking.AdvanceRemaining > 0m)
            return Error.Validation("This booking holds an advance from its customer, so the customer can't be changed.");

        var wanted = SeatList.For(shared, input.SeatNos ?? booking.SeatNos, units);
        if (wanted.IsFailure) return wanted.Error;

        if (resource is not null)
        {
            var clash = await ClashAsync(resource, booking.Id, input.CheckIn, input.CheckOut, input.StartTime, input.EndTime, units, wanted.Value, ct);
            if (clash is { } clashError) return clashError;
        }

        booking.PartyId = party.Id;
        booking.ResourceId = resourceId;
        booking.CheckIn = input.CheckIn;
        booking.CheckOut = input.StartTime is null ? input.CheckOut : null;
        booking.StartTime = input.StartTime;
        booking.EndTime = input.EndTime;
        booking.Units = units;
        booking.Rate = input.Rate;
        booking.Notes = input.Notes ?? booking.Notes;
        booking.SeatNos = wanted.Value;
        await _db.SaveChangesAsync(ct);
        return await GetDtoAsync(booking.Id, ct);
    }
}
