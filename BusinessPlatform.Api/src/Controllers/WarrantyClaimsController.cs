/*
 * Routes each warranty-claim action to the claim service. That covers an IMEI/serial lookup for
 * choosing the item, a paged list, creating a claim, the status steps (send to vendor, replace
 * from stock, back from vendor, vendor rejected, deliver, reject), and undoing a step. Each step
 * is a POST on `{id}/verb` with its own typed body, and `ApiResults` maps the result to the
 * response. The controller keeps no state or ordering of its own, so any rule about which step may
 * follow which is left to the service.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>The warranty claim workflow — "เคลม": an item fails under warranty and is sent to the
/// vendor for repair/replace/refund. Claims are first-class (vendor, status flow, what's delivered
/// back), and each status step can be undone.</summary>
[ApiController]
[Route("api/warranty-claims")]
[RequiresFeature("pos")]
public sealed class WarrantyClaimsController : TenantControllerBase
{
    private readonly IWarrantyClaimService _claims;
    public WarrantyClaimsController(IWarrantyClaimService claims) => _claims = claims;

    /// <summary>The claim's item picker — IMEI/serial search.</summary>
    [HttpGet("lookup")]
    public async Task<IActionResult> Lookup([FromQuery] string q, CancellationToken ct)
        => Ok(await _claims.LookupAsync(q, ct));

    /// <summary>
    /// Search text, filter and the from/to dates are forwarded, and the third `PageRequest` slot is
    /// always null here. With no query string the request is page 1 with 25 rows.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string search = null, [FromQuery] string filter = null,
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _claims.ListAsync(new PageRequest(page, pageSize, search, filter, null, from, to), ct));

    /// <summary>
    /// Because of the `guid` constraint, a non-GUID id never reaches this action and the request
    /// ends in a routing 404.
    /// </summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await _claims.GetAsync(id, ct));

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateWarrantyClaim input, CancellationToken ct)
        => ApiResults.ToOk(await _claims.CreateAsync(input, ct));

    [HttpPost("{id:guid}/send")]
    public async Task<IActionResult> Send(Guid id, [FromBody] SendClaimToVendor input, CancellationToken ct)
        => ApiResults.ToOk(await _claims.SendToVendorAsync(id, input, ct));

    /// <summary>
    /// Replacing from stock is a separate route from `back`, so the service receives a
    /// `ReplaceClaimFromStock` body rather than a vendor return.
    /// </summary>
    [HttpPost("{id:guid}/replace")]
    public async Task<IActionResult> Replace(Guid id, [FromBody] ReplaceClaimFromStock input, CancellationToken ct)
        => ApiResults.ToOk(await _claims.ReplaceFromStockAsync(id, input, ct));

    [HttpPost("{id:guid}/back")]
    public async Task<IActionResult> Back(Guid id, [FromBody] ClaimBackFromVendor input, CancellationToken ct)
        => ApiResults.ToOk(await _claims.BackFromVendorAsync(id, input, ct));

    [HttpPost("{id:guid}/vendor-reject")]
    public async Task<IActionResult> VendorReject(Guid id, [FromBody] ClaimVendorRejected input, CancellationToken ct)
        => ApiResults.ToOk(await _claims.VendorRejectedAsync(id, input, ct));

    [HttpPost("{id:guid}/deliver")]
    public async Task<IActionResult> Deliver(Guid id, [FromBody] DeliverClaim input, CancellationToken ct)
        => ApiResults.ToOk(await _claims.DeliverAsync(id, input, ct));

    [HttpPost("{id:guid}/reject")]
    public async Task<IActionResult> Reject(Guid id, [FromBody] RejectClaim input, CancellationToken ct)
        => ApiResults.ToOk(await _claims.RejectAsync(id, input, ct));

    /// <summary>
    /// The body says which step to undo, and the service applies that to the claim named by the id.
    /// </summary>
    [HttpPost("{id:guid}/undo")]
    public async Task<IActionResult> Undo(Guid id, [FromBody] UndoClaimStep input, CancellationToken ct)
        => ApiResults.ToOk(await _claims.UndoStepAsync(id, input, ct));
}
