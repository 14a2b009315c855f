/*
 * Declares appointments and service orders: booking and listing by date range, status changes, a
 * per-day queue, line and order edits, advances, rescheduling and checkout, with each write
 * returning a Result around the appointment or checkout outcome.
 */
using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Services;

/// <summary>Appointments and service orders — booking, queue, advances and checkout.</summary>
public interface IAppointmentService
{
    Task<IReadOnlyList<AppointmentListItem>> ListAsync(DateOnly from, DateOnly to, CancellationToken ct);
    Task<Result<AppointmentDto>> GetAsync(Guid id, CancellationToken ct);
    Task<Result<AppointmentDto>> CreateAsync(CreateAppointment input, CancellationToken ct);
    /// <summary>
    /// The advance decision is optional and trails the token, so a status change need not carry
    /// one.
    /// </summary>
    Task<Result<AppointmentDto>> UpdateStatusAsync(Guid id, AppointmentStatus status, CancellationToken ct, AdvanceDecision? advance = null);
    /// <summary>
    /// Lists orders by OrderView: open, due today, overdue, or ready but not collected; readyDays
    /// is passed alongside it.
    /// </summary>
    Task<IReadOnlyList<AppointmentListItem>> ListOrdersAsync(OrderView view, int readyDays, CancellationToken ct);
    Task<IReadOnlyList<AppointmentListItem>> QueueAsync(DateOnly day, CancellationToken ct);
    Task<Result<AppointmentDto>> SaveLinesAsync(Guid id, SaveAppointmentLines input, CancellationToken ct);
    Task<Result<AppointmentDto>> TakeAdvanceAsync(Guid id, TakeAdvance input, CancellationToken ct);
    Task<Result<AppointmentDto>> UpdateOrderAsync(Guid id, UpdateOrder input, CancellationToken ct);
    Task<Result<AppointmentDto>> DiagnosticOnlyAsync(Guid id, DiagnosticOnlyInput input, CancellationToken ct);
    /// <summary>
    /// Checkout is the one call here that returns an AppointmentCheckoutResult rather than the
    /// appointment itself.
    /// </summary>
    Task<Result<AppointmentCheckoutResult>> CheckoutAsync(Guid id, AppointmentCheckout payment, CancellationToken ct);
    Task<Result<AppointmentDto>> RescheduleAsync(Guid id, RescheduleAppointment input, CancellationToken ct);
}
