using BusinessPlatform.Domain;

namespace BusinessPlatform.Application.Booking;

/// <summary>A booking series to create, optionally repeated
/// weekly.</summary>
public sealed record CreateBookingSeries(
    Guid? PartyId,
    Guid ProductId,
    Guid? ResourceId,
    DateOnly CheckIn,
    DateOnly? CheckOut,
    decimal Units,
    decimal Rate,
    string? Notes,
    TimeOnly? StartTime,
    TimeOnly? EndTime,
    BookingAdvance Advance,
    int RepeatWeekly,
    bool SkipClashes = false,
    // Client-generated series id.
    Guid? ClientRef = default);

/// <summary>The result: one id, N rows, and the days a clash
/// skipped.</summary>
public sealed record BookingSeriesResult(
    Guid SeriesId, IReadOnlyList<BookingDto> Bookings,
    IReadOnlyList<DateOnly> SkippedDates);
