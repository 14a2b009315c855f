using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Jobs;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Jobs;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Jobs — client-scoped live work. Disbursements are running costs; Bill posts one
/// richer completion invoice; Open Jobs bucket.</summary>
[ApiController]
[Route("api/jobs")]
[RequiresFeature("services")]
public sealed class JobsController(IJobService jobs) : TenantControllerBase
{
    /// <summary>Job list, newest-created first; search over description/party/lawyer/reference, optional status +
    /// party filters, date-range filter. Totals collected/disbursed are included per row from posted lines.</summary>
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] string? search = null, [FromQuery] string? filter = null, [FromQuery] string? sort = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, [FromQuery] JobStatus? status = null, [FromQuery] Guid? partyId = null, CancellationToken ct = default) =>
        Ok(await jobs.ListAsync(new PageRequest(page, pageSize, search, filter, sort, from, to), status, partyId, ct));

    /// <summary>Client reference picker for the job-open form — non-voided Job Card invoices grouped by party, newest works-entry first; bounded at 500 clients / 25 each.</summary>
    [HttpGet("clients")]
    public async Task<IActionResult> Clients(CancellationToken ct) =>
        Ok(await jobs.ClientsAsync(ct));

    /// <summary>Saved job-head (lead counsel) picker for the job-open form — distinct trimmed names from recorded jobs, alphabetical.</summary>
    [HttpGet("heads")]
    public async Task<IActionResult> Heads(CancellationToken ct) =>
        Ok(await jobs.HeadsAsync(ct));

    /// <summary>Job detail — header plus disbursement register (source invoice, master totals).</summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await jobs.GetAsync(id, ct));

    /// <summary>Opens a caseload client's job. Write-path mirrors sales invoice.create; financial numbering.</summary>
    [HttpPost]
    public async Task<IActionResult> Open([FromBody] OpenJob input, CancellationToken ct) =>
        ApiResults.ToOk(await jobs.OpenAsync(input, ct));

    /// <summary>Edits a job's case details; client and caseload-head filter are fixed at open.</summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateJob input, CancellationToken ct) =>
        ApiResults.ToOk(await jobs.UpdateAsync(id, input, ct));

    /// <summary>Posts a disbursement invoice — VAT-free running cost, normal Sales in the books.</summary>
    [HttpPost("{id:guid}/disbursements")]
    public async Task<IActionResult> Disburse(Guid id, [FromBody] RecordDisbursement input, CancellationToken ct) =>
        ApiResults.ToOk(await jobs.DisburseAsync(id, input, ct));

    /// <summary>Voids one disbursement — the journal Void negates its master total; writes one
    /// JOB.DisbursementCancel event and refreshes the audit chain.</summary>
    [HttpPost("{id:guid}/disbursements/{disbursementId:guid}/cancel")]
    public async Task<IActionResult> CancelDisbursement(Guid id, Guid disbursementId, [FromBody] CancelDocument input, CancellationToken ct) =>
        ApiResults.ToOk(await jobs.CancelDisbursementAsync(id, disbursementId, input, ct));

    /// <summary>Completion bill — one richer invoice billed to the job's client with VAT applied;
    /// events segregate disb/billed in the register; marks the job Completed.</summary>
    [HttpPost("{id:guid}/bill")]
    public async Task<IActionResult> Bill(Guid id, [FromBody] CreateJobBill input, CancellationToken ct) =>
        ApiResults.ToOk(await jobs.BillAsync(id, input, ct));

    /// <summary>Closes the job permanently — requires no live disbursements.</summary>
    [HttpPost("{id:guid}/close")]
    public async Task<IActionResult> Close(Guid id, [FromBody] CloseJob input, CancellationToken ct) =>
        ApiResults.ToOk(await jobs.CloseAsync(id, input, ct));

    /// <summary>Reopens a Closed job back to Completed.</summary>
    [HttpPost("{id:guid}/reopen")]
    public async Task<IActionResult> Reopen(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await jobs.ReopenAsync(id, ct));

    /// <summary>Cancels the job (Cancelled); requires no live disbursements, not the same as delete.</summary>
    [HttpPost("{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id, [FromBody] CancelDocument input, CancellationToken ct) =>
        ApiResults.ToOk(await jobs.CancelAsync(id, input, ct));
}
