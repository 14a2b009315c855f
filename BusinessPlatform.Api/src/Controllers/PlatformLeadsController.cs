/*
 * Staff-only endpoints for signup leads, with every action delegated to ISignupLeadService. The
 * reads, List and Stats, wrap the service's value in Ok directly. The writes, Update, Delete,
 * Contact and Campaign, get a result back that ToOk or ToNoContent turns into the response. The
 * records themselves arrive anonymously through the public signup-leads endpoint.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Domain.Marketing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>The signups that did not happen and may still be worth having — staff only.</summary>
[ApiController]
[Authorize]
[Route("api/admin/platform/leads")]
public sealed class PlatformLeadsController : ControllerBase
{
    private readonly ISignupLeadService _leads;

    public PlatformLeadsController(ISignupLeadService leads) => _leads = leads;

    [HttpGet]
    public async Task<IActionResult> List([FromQuery] SignupLeadStatus? status,
        [FromQuery] string? q,
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
    {
        // The search text q travels inside PageRequest as its third argument, next to page and
        // pageSize. The nullable status is passed on unchanged, so what a missing status selects
        // is decided by the service.
        var rows = await _leads.ListAsync(status, new PageRequest(page, pageSize, q), ct);
        return Ok(rows);
    }

    /// <summary>Counts by status.</summary>
    [HttpGet("stats")]
    public async Task<IActionResult> Stats(CancellationToken ct)
    {
        var stats = await _leads.StatsAsync(ct);
        return Ok(stats);
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateLeadInput input, CancellationToken ct)
        => (await _leads.UpdateAsync(id, input, ct)).ToOk();

    /// <summary>
    /// Unlike the other writes, the result goes through ToNoContent rather than ToOk.
    /// </summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
        => (await _leads.DeleteAsync(id, ct)).ToNoContent();

    /// <summary>Reach the person through one of their own channels.</summary>
    [HttpPost("{id:guid}/contact")]
    public async Task<IActionResult> Contact(Guid id, [FromBody] ContactLeadInput input, CancellationToken ct)
        => (await _leads.ContactAsync(id, input, ct)).ToOk();

    /// <summary>Message several leads at once.</summary>
    [HttpPost("campaign")]
    public async Task<IActionResult> Campaign([FromBody] LeadCampaignInput input, CancellationToken ct)
        => (await _leads.CampaignAsync(input, ct)).ToOk();
}
