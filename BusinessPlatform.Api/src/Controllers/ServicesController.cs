using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Booking;
using BusinessPlatform.Application.Services;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The service lane: the service provider register and the statements they are paid
/// from, the consumables a service uses, and the booking calendar with its orders.
/// Tenant-scoped by the session.
/// </summary>
[ApiController]
[Route("api/services")]
[RequiresFeature("services")]
public sealed class ServicesController : TenantControllerBase
{
    /// <summary>
    /// Provider register, referrer rules, statements, consumables and commissions all go through
    /// this service.
    /// </summary>
    private readonly IServiceProviderService _services;
    /// <summary>
    /// The booking calendar, the orders lane and the service desk go through this one. No action
    /// here calls both services.
    /// </summary>
    private readonly IAppointmentService _appointments;

    /// <summary>
    /// No action takes a tenant parameter. Tenant scope comes from the session, as the class
    /// summary states.
    /// </summary>
    public ServicesController(IServiceProviderService services, IAppointmentService appointments)
    {
        _services = services;
        _appointments = appointments;
    }

    /// <summary>Service providers. <c>activeOnly</c> for the visit pickers.</summary>
    [HttpGet("providers")]
    public async Task<IActionResult> ListProviders([FromQuery] bool activeOnly = false, CancellationToken ct = default)
        => Ok(await _services.ListAsync(activeOnly, ct));

    /// <summary>
    /// Single-item reads and writes pass the service result through ApiResults.ToOk, while the list
    /// endpoints wrap with Ok directly. Keep that split when adding actions.
    /// </summary>
    [HttpGet("providers/{id:guid}")]
    public async Task<IActionResult> GetProvider(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await _services.GetAsync(id, ct));

    /// <summary>
    /// Create and update share SaveServiceProvider, so a field added to it is accepted by both
    /// endpoints.
    /// </summary>
    [HttpPost("providers")]
    public async Task<IActionResult> CreateProvider([FromBody] SaveServiceProvider input, CancellationToken ct)
        => ApiResults.ToOk(await _services.CreateAsync(input, ct));

    /// <summary>
    /// The provider id is taken from the route only. The body carries just the fields to save.
    /// </summary>
    [HttpPut("providers/{id:guid}")]
    public async Task<IActionResult> UpdateProvider(Guid id, [FromBody] SaveServiceProvider input, CancellationToken ct)
        => ApiResults.ToOk(await _services.UpdateAsync(id, input, ct));

    /// <summary>
    /// A successful delete answers with no body, through ApiResults.ToNoContent rather than ToOk.
    /// </summary>
    [HttpDelete("providers/{id:guid}")]
    public async Task<IActionResult> DeleteProvider(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await _services.DeleteAsync(id, ct));

    /// <summary>A provider's referrer rules.</summary>
    [HttpGet("providers/{id:guid}/referrer-rules")]
    public async Task<IActionResult> GetReferrerRules(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await _services.GetReferrerRulesAsync(id, ct));

    /// <summary>
    /// Replace a provider's referrer rules with the given list.
    /// </summary>
    [HttpPut("providers/{id:guid}/referrer-rules")]
    public async Task<IActionResult> SetReferrerRules(
        Guid id, [FromBody] IReadOnlyList<ReferrerRuleInput> rules, CancellationToken ct)
        => ApiResults.ToOk(await _services.SetReferrerRulesAsync(id, rules, ct));

    /// <summary>
    /// The provider statement over a period.
    /// </summary>
    [HttpGet("providers/{id:guid}/statement")]
    public async Task<IActionResult> ProviderStatement(Guid id, [FromQuery] DateOnly from, [FromQuery] DateOnly to, CancellationToken ct = default)
        => ApiResults.ToOk(await _services.ProviderStatementAsync(id, from, to, ct));

    /// <summary>The consumables a service sells with.</summary>
    [HttpGet("items/{productId:guid}/consumables")]
    public async Task<IActionResult> GetConsumables(Guid productId, CancellationToken ct)
        => ApiResults.ToOk(await _services.GetConsumablesAsync(productId, ct));

    /// <summary>
    /// Replace a service's consumables: the given list is the new set.
    /// </summary>
    [HttpPut("items/{productId:guid}/consumables")]
    public async Task<IActionResult> SetConsumables(
        Guid productId, [FromBody] IReadOnlyList<ServiceConsumableInput> consumables, CancellationToken ct)
        => ApiResults.ToOk(await _services.SetConsumablesAsync(productId, consumables, ct));

    /// <summary>
    /// What every provider is owed. Pay it through <c>POST commission-payouts</c>.
    /// </summary>
    [HttpGet("commission-balances")]
    public async Task<IActionResult> CommissionBalances(CancellationToken ct)
        => Ok(await _services.CommissionBalancesAsync(ct));

    /// <summary>
    /// Pay what a provider is owed.
    /// </summary>
    [HttpPost("commission-payouts")]
    public async Task<IActionResult> PayCommission([FromBody] PayCommissionInput input, CancellationToken ct)
        => ApiResults.ToNoContent(await _services.PayCommissionAsync(input, ct));

    // ---- the booking calendar ----

    /// <summary>
    /// Appointments over a date range.
    /// </summary>
    [HttpGet("appointments")]
    public async Task<IActionResult> ListAppointments([FromQuery] DateOnly from, [FromQuery] DateOnly to, CancellationToken ct = default)
        => Ok(await _appointments.ListAsync(from, to, ct));

    /// <summary>
    /// The :guid constraint means a segment that is not a Guid, such as queue, never binds here as
    /// an id. The queue read has its own route.
    /// </summary>
    [HttpGet("appointments/{id:guid}")]
    public async Task<IActionResult> GetAppointment(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await _appointments.GetAsync(id, ct));

    /// <summary>
    /// Book an appointment.
    /// </summary>
    [HttpPost("appointments")]
    public async Task<IActionResult> CreateAppointment([FromBody] CreateAppointment input, CancellationToken ct)
        => ApiResults.ToOk(await _appointments.CreateAsync(input, ct));

    /// <summary>
    /// An explicit status move. <c>advance</c> decides what happens to a paid booking
    /// advance on a cancel.
    /// </summary>
    [HttpPut("appointments/{id:guid}/status")]
    public async Task<IActionResult> UpdateAppointmentStatus(Guid id, [FromBody] UpdateAppointmentStatusInput input, CancellationToken ct)
        => ApiResults.ToOk(await _appointments.UpdateStatusAsync(id, input.Status, ct, input.Advance));

    // ---- the orders lane ----

    /// <summary>
    /// The orders lane list, filtered by <c>view</c> (default <c>open</c>);
    /// <c>readyDays</c> bounds the list by age in days.
    /// </summary>
    [HttpGet("orders")]
    public async Task<IActionResult> ListOrders(
        [FromQuery] OrderView view = OrderView.Open, [FromQuery] int readyDays = 0,
        CancellationToken ct = default)
        => Ok(await _appointments.ListOrdersAsync(view, readyDays, ct));

    // ---- the service desk ----

    /// <summary>
    /// The day's intake queue.
    /// </summary>
    [HttpGet("appointments/queue")]
    public async Task<IActionResult> Queue([FromQuery] DateOnly day, CancellationToken ct = default)
        => Ok(await _appointments.QueueAsync(day, ct));

    /// <summary>Save an appointment's estimate lines.</summary>
    [HttpPut("appointments/{id:guid}/lines")]
    public async Task<IActionResult> SaveAppointmentLines(Guid id, [FromBody] SaveAppointmentLines input, CancellationToken ct)
        => ApiResults.ToOk(await _appointments.SaveLinesAsync(id, input, ct));

    /// <summary>Take an advance payment against an appointment.</summary>
    [HttpPost("appointments/{id:guid}/advance")]
    public async Task<IActionResult> TakeAppointmentAdvance(Guid id, [FromBody] TakeAdvance input, CancellationToken ct)
        => ApiResults.ToOk(await _appointments.TakeAdvanceAsync(id, input, ct));

    /// <summary>
    /// Update the order's extra head fields.
    /// </summary>
    [HttpPut("appointments/{id:guid}/order")]
    public async Task<IActionResult> UpdateOrder(Guid id, [FromBody] UpdateOrder input, CancellationToken ct)
        => ApiResults.ToOk(await _appointments.UpdateOrderAsync(id, input, ct));

    /// <summary>
    /// Quote the diagnostic as the only charged line.
    /// </summary>
    [HttpPost("appointments/{id:guid}/diagnostic-only")]
    public async Task<IActionResult> DiagnosticOnly(Guid id, [FromBody] DiagnosticOnlyInput input, CancellationToken ct)
        => ApiResults.ToOk(await _appointments.DiagnosticOnlyAsync(id, input, ct));

    /// <summary>
    /// Move the appointment to another day, time and/or provider.
    /// </summary>
    [HttpPut("appointments/{id:guid}")]
    public async Task<IActionResult> RescheduleAppointment(Guid id, [FromBody] RescheduleAppointment input, CancellationToken ct)
        => ApiResults.ToOk(await _appointments.RescheduleAsync(id, input, ct));

    /// <summary>
    /// Check the appointment out. <c>payment</c> is what is taken at the end.
    /// </summary>
    [HttpPost("appointments/{id:guid}/checkout")]
    public async Task<IActionResult> CheckoutAppointment(Guid id, [FromBody] AppointmentCheckout payment, CancellationToken ct)
        => ApiResults.ToOk(await _appointments.CheckoutAsync(id, payment, ct));
}

/// <summary>
/// An explicit status move. <c>Advance</c> drives the cancel side effect when the
/// booking advance has been paid.
/// </summary>
public sealed record UpdateAppointmentStatusInput(
    BusinessPlatform.Domain.Enums.AppointmentStatus Status,
    AdvanceDecision? Advance = null);
