/*
 * Exposes letter-of-credit operations under api/lc, with every action handing its route, query and
 * body values straight to the injected service. The actions cover listing with paging and filters,
 * fetching, opening, updating, shipping, margin payment, retirement, charges, cancelling one step
 * or the whole credit, and linking or unlinking purchase bills. List returns its result through
 * Ok, while the other actions pass the service result through ApiResults.ToOk. The whole
 * controller carries the "purchases" feature attribute. The margin, retire and charge actions also
 * require Payment.Create, and both cancel actions require Payment.Cancel along with an approval
 * attribute for document cancellation.
 */
using System.Security.Claims;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Approvals;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Approvals;
using BusinessPlatform.Domain.Purchases;
using BusinessPlatform.Domain.Sales;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Route("api/lc")]
[RequiresFeature("purchases")]
public sealed class LetterOfCreditController : TenantControllerBase
{
    private readonly ILetterOfCreditService _lc;

    /// <summary>
    /// The service is the controller's only field, so no state is held between requests.
    /// </summary>
    public LetterOfCreditController(ILetterOfCreditService lc) => _lc = lc;

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null,
        [FromQuery] string? filter = null,
        [FromQuery] string? sort = null,
        [FromQuery] DateOnly? from = null,
        [FromQuery] DateOnly? to = null,
        [FromQuery] LcStatus? status = null,
        [FromQuery] Guid? supplierId = null,
        CancellationToken ct = default)
    {
        // Status and supplier go to the service as separate arguments rather than inside
        // PageRequest, whose last two slots are passed as null. For example, GET api/lc?page=2
        // builds a request for page 2 with the default page size of 25 and no filters.
        var result = await _lc.ListAsync(new PageRequest(page, pageSize, search, filter, sort, from, to, null, null), status, supplierId, ct);
        return Ok(result);
    }

    /// <summary>
    /// The guid route constraint means an id that is not a GUID does not match this action.
    /// </summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
    {
        return ApiResults.ToOk(await _lc.GetAsync(id, ct));
    }
    [HttpPost]
    public async Task<IActionResult> Open([FromBody] OpenLc input, CancellationToken ct)
    {
        return ApiResults.ToOk(await _lc.OpenAsync(input, ct));
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateLc input, CancellationToken ct)
    {
        return ApiResults.ToOk(await _lc.UpdateAsync(id, input, ct));
    }

    /// <summary>
    /// When the on query value is omitted, null is passed to the service unchanged.
    /// </summary>
    [HttpPost("{id:guid}/ship")]
    public async Task<IActionResult> Ship(Guid id, [FromQuery] DateOnly? on = null, CancellationToken ct = default)
    {
        return ApiResults.ToOk(await _lc.ShipAsync(id, on, ct));
    }

    [HttpPost("{id:guid}/margin")]
    [AlsoRequires("Payment.Create")]
    public async Task<IActionResult> PayMargin(Guid id, [FromBody] PayLcMargin input, CancellationToken ct)
    {
        return ApiResults.ToOk(await _lc.PayMarginAsync(id, input, ct));
    }

    [HttpPost("{id:guid}/retire")]
    [AlsoRequires("Payment.Create")]
    public async Task<IActionResult> Retire(Guid id, [FromBody] RetireLc input, CancellationToken ct)
    {
        return ApiResults.ToOk(await _lc.RetireAsync(id, input, ct));
    }

    [HttpPost("{id:guid}/charges")]
    [AlsoRequires("Payment.Create")]
    public async Task<IActionResult> Charge(Guid id, [FromBody] AddLcCharge input, CancellationToken ct)
    {
        return ApiResults.ToOk(await _lc.ChargeAsync(id, input, ct));
    }

    /// <summary>
    /// Both the credit id and the step id come from the route, and the cancellation details come
    /// from the body.
    /// </summary>
    [HttpPost("{id:guid}/steps/{stepId:guid}/cancel")]
    [AlsoRequires("Payment.Cancel")]
    [RefuseWhenApprovalNeeded(ApprovalKind.CancelDocument)]
    public async Task<IActionResult> CancelStep(Guid id, Guid stepId, [FromBody] CancelDocument input, CancellationToken ct)
    {
        return ApiResults.ToOk(await _lc.CancelStepAsync(id, stepId, input, ct));
    }

    [HttpPost("{id:guid}/cancel")]
    [AlsoRequires("Payment.Cancel")]
    [RefuseWhenApprovalNeeded(ApprovalKind.CancelDocument)]
    public async Task<IActionResult> Cancel(Guid id, [FromBody] CancelDocument input, CancellationToken ct)
    {
        return ApiResults.ToOk(await _lc.CancelAsync(id, input, ct));
    }

    [HttpPost("{id:guid}/bills")]
    public async Task<IActionResult> Link(Guid id, [FromBody] LinkLcBill input, CancellationToken ct)
    {
        return ApiResults.ToOk(await _lc.LinkBillAsync(id, input, ct));
    }

    /// <summary>
    /// Only route values identify the bill to unlink, so no request body is read.
    /// </summary>
    [HttpPost("{id:guid}/bills/{purchaseId:guid}/unlink")]
    public async Task<IActionResult> Unlink(Guid id, Guid purchaseId, CancellationToken ct)
    {
        return ApiResults.ToOk(await _lc.UnlinkBillAsync(id, purchaseId, ct));
    }
}
