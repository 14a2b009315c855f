/*
 * Request bodies for a booking status change and a series cancel, where the advance decision may
 * be omitted.
 */
using BusinessPlatform.Application.Booking;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Api.Controllers;

public sealed record UpdateBookingStatusInput(BookingStatus Status, AdvanceDecision? Advance = null);

public sealed record SeriesCancelInput(AdvanceDecision? Advance = null);
