using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Booking;

/// <summary>Caller-supplied inputs for placing a booking.</summary>
public sealed record CreateBooking(Guid? PartyId, Guid ProductId, Guid? ResourceId,
                                   DateOnly CheckIn, DateOnly? CheckOut, decimal Units, decimal Rate, string? Notes,
                                   TimeOnly? StartTime = null, TimeOnly? EndTime = null, BookingAdvance? Advance = null,
                                   string? SeatNos = null);

/// <summary>An optional advance taken when booking: the amount, the tendering account, and how it was tendered.</summary>
public sealed record BookingAdvance(Guid FinancialAccountId, PaymentMethod Method, decimal Amount);
