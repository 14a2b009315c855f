using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Billing;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// All plan, membership and reminder actions require the "recurring_billing" feature for the
/// current tenant.
/// </summary>
[ApiController]
[Route("api/recurring")]
[RequiresFeature("recurring_billing")]
public sealed class RecurringBillingController : TenantControllerBase
{
    private readonly IRecurringBillingService _recurring;

    public RecurringBillingController(IRecurringBillingService recurring) => _recurring = recurring;

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
        => Ok(await _recurring.ListAsync(ct));

    /// <summary>How many are overdue — drives the sidebar badge.</summary>
    [HttpGet("due-count")]
    public async Task<IActionResult> DueCount(CancellationToken ct)
        => Ok(await _recurring.DueCountAsync(ct));

    /// <summary>Members due within an arbitrary day-window (membership: expiring, or past due). Paginated; <c>days</c> = 0 means everyone.</summary>
    [HttpGet("members-due")]
    public async Task<IActionResult> MembersDue([FromQuery] int days = 7, [FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] string? search = null, [FromQuery] string? filter = null, [FromQuery] string? sort = null, CancellationToken ct = default)
        => Ok(await _recurring.MembersDueAsync(days, new Application.Common.PageRequest(page, pageSize, search, filter, sort), ct));

    /// <summary>
    /// Takes the same day window as members-due, with 0 meaning everyone, so the count matches the
    /// list only when both get the same days value.
    /// </summary>
    [HttpGet("members-due/count")]
    public async Task<IActionResult> MembersDueCount([FromQuery] int days = 7, CancellationToken ct = default)
        => Ok(await _recurring.MembersDueCountAsync(days, ct));

    /// <summary>Render &amp; record a member reminder for one recurring plan. Returns the message; records an audit row.</summary>
    [HttpPost("{id:guid}/remind")]
    public async Task<IActionResult> Remind(Guid id, CancellationToken ct)
        => (await _recurring.SendMemberReminderAsync(id, ct)).ToOk();

    /// <summary>
    /// Only the plan definition is set here; status changes go through the separate status
    /// endpoint.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateRecurring input, CancellationToken ct)
        => (await _recurring.CreateAsync(input, ct)).ToOk();

    /// <summary>Update a plan's definition (not its status).</summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateRecurring input, CancellationToken ct)
        => (await _recurring.UpdateAsync(id, input, ct)).ToOk();

    /// <summary>Back-bill a single plan across a historical range (respects existing runs).</summary>
    [HttpPost("{id:guid}/back-bill")]
    public async Task<IActionResult> BackBill(Guid id, CancellationToken ct)
        => (await _recurring.BackBillAsync(id, ct)).ToOk();

    /// <summary>Dry-run a recurring import — validate plans (party/product resolution) without writing.</summary>
    [HttpPost("import/preview")]
    public async Task<IActionResult> PreviewImport([FromBody] IReadOnlyList<ImportRecurringRow> rows, CancellationToken ct)
        => (await _recurring.PreviewImportAsync(rows ?? Array.Empty<ImportRecurringRow>(), ct)).ToOk();

    /// <summary>Bulk-create recurring plans from an imported sheet. Back-billing is opt-in per row.</summary>
    [HttpPost("import")]
    public async Task<IActionResult> Import([FromBody] IReadOnlyList<ImportRecurringRow> rows, CancellationToken ct)
        => (await _recurring.ImportAsync(rows ?? Array.Empty<ImportRecurringRow>(), ct)).ToOk();

    /// <summary>
    /// The body carries only the target status, and which transitions are allowed is decided by the
    /// service.
    /// </summary>
    [HttpPut("{id:guid}/status")]
    public async Task<IActionResult> UpdateStatus(Guid id, [FromBody] UpdateRecurringStatusInput input, CancellationToken ct)
        => (await _recurring.UpdateStatusAsync(id, input.Status, ct)).ToOk();

    /// <summary>Delete a recurring plan. Cancellation is preferred for audit; deletion is for typo cleanup.</summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
        => (await _recurring.DeleteAsync(id, ct)).ToNoContent();

    /// <summary>
    /// Runs every plan that is due for the current tenant in one request, so it can write many
    /// documents at once.
    /// </summary>
    [HttpPost("run")]
    public async Task<IActionResult> Run(CancellationToken ct)
        => (await _recurring.RunDueAsync(ct)).ToOk();
}

/// <summary>Pause / resume / cancel a recurring plan.</summary>
public sealed record UpdateRecurringStatusInput(RecurringStatus Status);
