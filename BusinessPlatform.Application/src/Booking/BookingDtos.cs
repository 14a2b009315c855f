/*
 * Defines the records that carry a booking and an operator's deposit decision; neither record
 * holds logic, so every value is set by whoever builds it.
 */
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Booking;

/// <summary>
/// Parameters from StartTime onward have defaults, so a caller can leave them out: the times,
/// SeriesId, SeatNos and AdvanceOutcome then come through null and Advance comes through as 0.
/// </summary>
public sealed record BookingDto(
    Guid Id, string Number, Guid PartyId, string PartyName, Guid ProductId, string ProductName,
    Guid? ResourceId, string? ResourceName, DateOnly CheckIn, DateOnly? CheckOut,
    decimal Units, decimal Rate, decimal Total, BookingStatus Status, string? Notes,
    Guid? SalesInvoiceId,
    TimeOnly? StartTime = null, TimeOnly? EndTime = null,
    decimal Advance = 0m, AdvanceOutcome? AdvanceOutcome = null,
    string? SeatNos = null,
    Guid? SeriesId = null);

/// <summary>
/// What the operator decided to do with a reservation deposit.
/// </summary>
public sealed record AdvanceDecision(
    AdvanceAction Action,
    Guid? RefundAccountId = null,
    PaymentMethod RefundMethod = PaymentMethod.Cash);
