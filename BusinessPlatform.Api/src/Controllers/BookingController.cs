/*
 * Maps HTTP routes under api/booking onto IBookingService for a tenant controller marked with the
 * "booking" feature attribute, covering bookable resources, bookings in a date range, status
 * changes, checkout, recurring series and departures for a resource on a date. Each action makes
 * one service call. Plain reads return Ok directly, and writes pass the service result through
 * ApiResults.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Booking;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Route("api/booking")]
[RequiresFeature("booking")]
public sealed class BookingController : TenantControllerBase
{
    private readonly IBookingService _booking;
    public BookingController(IBookingService booking) => _booking = booking;

    [HttpGet("resources")]
    public async Task<IActionResult> ListResources([FromQuery] bool activeOnly = false, CancellationToken ct = default) =>
        Ok(await _booking.ListResourcesAsync(activeOnly, ct));

    [HttpPost("resources")]
    public async Task<IActionResult> CreateResource([FromBody] SaveResource input, CancellationToken ct) =>
        ApiResults.ToOk(await _booking.CreateResourceAsync(input, ct));

    [HttpPut("resources/{id:guid}")]
    public async Task<IActionResult> UpdateResource(Guid id, [FromBody] SaveResource input, CancellationToken ct) =>
        ApiResults.ToOk(await _booking.UpdateResourceAsync(id, input, ct));

    [HttpDelete("resources/{id:guid}")]
    public async Task<IActionResult> DeleteResource(Guid id, CancellationToken ct) =>
        ApiResults.ToNoContent(await _booking.DeleteResourceAsync(id, ct));

    /// <summary>
    /// Both dates are query values bound as DateOnly, and this action does no check that from comes
    /// before to.
    /// </summary>
    [HttpGet("bookings")]
    public async Task<IActionResult> ListBookings([FromQuery] DateOnly from, [FromQuery] DateOnly to, CancellationToken ct = default) =>
        Ok(await _booking.ListBookingsAsync(from, to, ct));

    [HttpPost("bookings")]
    public async Task<IActionResult> CreateBooking([FromBody] CreateBooking input, CancellationToken ct) =>
        ApiResults.ToOk(await _booking.CreateBookingAsync(input, ct));

    [HttpPut("bookings/{id:guid}")]
    public async Task<IActionResult> UpdateBooking(Guid id, [FromBody] UpdateBooking input, CancellationToken ct) =>
        ApiResults.ToOk(await _booking.UpdateBookingAsync(id, input, ct));

    /// <summary>
    /// Only Status and Advance are read from the body, and Advance goes after the token as the
    /// service's trailing argument.
    /// </summary>
    [HttpPut("bookings/{id:guid}/status")]
    public async Task<IActionResult> UpdateStatus(Guid id, [FromBody] UpdateBookingStatusInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _booking.UpdateBookingStatusAsync(id, input.Status, ct, input.Advance));

    [HttpPost("bookings/{id:guid}/checkout")]
    public async Task<IActionResult> Checkout(Guid id, [FromBody] BookingCheckout payment, CancellationToken ct) =>
        ApiResults.ToOk(await _booking.CheckoutAsync(id, payment, ct));

    [HttpPost("bookings/series")]
    public async Task<IActionResult> CreateSeries([FromBody] CreateBookingSeries input, CancellationToken ct) =>
        ApiResults.ToOk(await _booking.CreateSeriesAsync(input, ct));

    /// <summary>
    /// Because of input?.Advance, a null body reaches the service as a null advance instead of
    /// throwing here.
    /// </summary>
    [HttpPost("bookings/{id:guid}/series/cancel")]
    public async Task<IActionResult> CancelSeriesRest(Guid id, [FromBody] SeriesCancelInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _booking.CancelSeriesRestAsync(id, input?.Advance, ct));

    /// <summary>
    /// Departures are requested for a single date, and unlike the other reads this result goes
    /// through ApiResults.ToOk.
    /// </summary>
    [HttpGet("resources/{id:guid}/departures")]
    public async Task<IActionResult> Departures(Guid id, [FromQuery] DateOnly date, CancellationToken ct) =>
        ApiResults.ToOk(await _booking.DeparturesAsync(id, date, ct));
}
