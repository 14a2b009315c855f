/*
 * Bookings over resources: resource CRUD, bookings by date range, status changes, edits, checkout,
 * recurring series and per-resource departures for a date. AdvanceAction lists the three choices
 * for an advance on a no-show or cancelled booking.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Booking;

/// <summary>What to do with an advance when a booking is no-show/cancelled.</summary>
public enum AdvanceAction { KeepAsCredit, Refund, KeepAsFee }

public interface IBookingService
{
    Task<IReadOnlyList<ResourceDto>> ListResourcesAsync(bool activeOnly, CancellationToken ct);
    Task<Result<ResourceDto>> CreateResourceAsync(SaveResource input, CancellationToken ct);
    Task<Result<ResourceDto>> UpdateResourceAsync(Guid id, SaveResource input, CancellationToken ct);
    Task<Result> DeleteResourceAsync(Guid id, CancellationToken ct);
    Task<IReadOnlyList<BookingDto>> ListBookingsAsync(DateOnly from, DateOnly to, CancellationToken ct);
    Task<Result<BookingDto>> CreateBookingAsync(CreateBooking input, CancellationToken ct);
    /// <summary>
    /// The advance decision is optional and defaults to null here, whereas CancelSeriesRestAsync
    /// requires one.
    /// </summary>
    Task<Result<BookingDto>> UpdateBookingStatusAsync(Guid id, BookingStatus status, CancellationToken ct, AdvanceDecision? advance = null);
    Task<Result<BookingDto>> UpdateBookingAsync(Guid id, UpdateBooking input, CancellationToken ct);
    Task<Result<BookingCheckoutResult>> CheckoutAsync(Guid id, BookingCheckout payment, CancellationToken ct);
    Task<Result<BookingSeriesResult>> CreateSeriesAsync(CreateBookingSeries input, CancellationToken ct);
    Task<Result<SeriesCancelResult>> CancelSeriesRestAsync(Guid id, AdvanceDecision advance, CancellationToken ct);
    /// <summary>
    /// Scoped to one resource and a single date, unlike ListBookingsAsync, which spans a from–to
    /// range.
    /// </summary>
    Task<Result<IReadOnlyList<DepartureDto>>> DeparturesAsync(Guid resourceId, DateOnly date, CancellationToken ct);
}
