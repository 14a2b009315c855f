/*
 * Exposes purchase documents and purchase returns over HTTP under api/purchases, gated by the
 * purchases feature attribute. Every action forwards route, query and body values to
 * IPurchaseService or IPurchaseReturnService and holds no state beyond those two injected
 * services. List and summary results go straight into Ok, while single-document operations pass
 * their service result through ToOk, or ToNoContent for cancellations. Update and the cancel
 * actions also carry OwnerApproval markers naming an approval kind.
 */
using BusinessPlatform.Api.Approvals;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Purchases;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Approvals;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Route("api/purchases")]
[RequiresFeature("purchases")]
public sealed class PurchasesController : TenantControllerBase
{
    private readonly IPurchaseService _purchases;
    private readonly IPurchaseReturnService _returns;

    public PurchasesController(IPurchaseService purchases, IPurchaseReturnService returns)
    {
        _purchases = purchases;
        _returns = returns;
    }

    /// <summary>
    /// Query values are packed into a PageRequest, so a request with no query string asks for page
    /// 1 with 25 rows and leaves search, filter, sort, both dates, productId and partyId null.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] string? filter = null, [FromQuery] string? sort = null,
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        [FromQuery] Guid? productId = null, [FromQuery] Guid? partyId = null,
        CancellationToken ct = default)
        => Ok(await _purchases.ListAsync(new PageRequest(page, pageSize, search, filter, sort, from, to, productId, partyId), ct));

    [HttpGet("summary")]
    public async Task<IActionResult> Summary(CancellationToken ct)
        => Ok(await _purchases.SummaryAsync(ct));

    /// <summary>
    /// The guid constraint keeps this route from matching the literal summary and returns segments,
    /// which are not valid guids.
    /// </summary>
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct) => (await _purchases.GetAsync(id, ct)).ToOk();

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreatePurchase input, CancellationToken ct)
        => (await _purchases.CreateAsync(input, ct)).ToOk();

    /// <summary>
    /// The body describes the new state of the purchase named in the route, and the action is
    /// tagged with the Purchase approval kind.
    /// </summary>
    [HttpPut("{id:guid}")]
    [OwnerApproval(ApprovalKind.Purchase)]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdatePurchase input, CancellationToken ct)
        => (await _purchases.UpdateAsync(id, input, ct)).ToOk();

    /// <summary>
    /// A missing body becomes a CancelDocument with a null value, so CancelAsync never receives
    /// null input, and a successful result is mapped through ToNoContent rather than returned as a
    /// body.
    /// </summary>
    [HttpPost("{id:guid}/cancel")]
    [OwnerApproval(ApprovalKind.CancelInvoice)]
    public async Task<IActionResult> Cancel(Guid id, [FromBody] CancelDocument? input, CancellationToken ct = default)
        => (await _purchases.CancelAsync(id, input ?? new CancelDocument(null), ct)).ToNoContent();

    /// <summary>Owner-approved correction after cancellation.</summary>
    [HttpPost("{id:guid}/correct")]
    [AlsoRequires("Purchase.Create")]
    [OwnerApproval(ApprovalKind.CorrectionAfterCancel)]
    public async Task<IActionResult> Correct(Guid id, [FromBody] CorrectPurchase input, CancellationToken ct = default)
        => (await _purchases.CorrectAsync(id, input, ct)).ToOk();

    // Purchase returns live here rather than in their own controller — same user-facing
    // concept, and it keeps the route table flat.
    [HttpGet("returns")]
    public async Task<IActionResult> ListReturns([FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _returns.ListAsync(new PageRequest(page, pageSize, null, null, null, from, to, null, null), ct));

    /// <summary>
    /// Return lookups reuse the guid-constrained pattern beneath the returns segment.
    /// </summary>
    [HttpGet("returns/{id:guid}")]
    public async Task<IActionResult> GetReturn(Guid id, CancellationToken ct) => (await _returns.GetAsync(id, ct)).ToOk();

    [HttpPost("returns")]
    public async Task<IActionResult> CreateReturn([FromBody] CreatePurchaseReturn input, CancellationToken ct)
        => (await _returns.CreateAsync(input, ct)).ToOk();

    /// <summary>
    /// Cancelling a return mirrors Cancel, defaulting a missing body the same way, but is tagged
    /// with the PurchaseReturn approval kind instead of CancelInvoice.
    /// </summary>
    [HttpPost("returns/{id:guid}/cancel")]
    [OwnerApproval(ApprovalKind.PurchaseReturn)]
    public async Task<IActionResult> CancelReturn(Guid id, [FromBody] CancelDocument? input, CancellationToken ct = default)
        => (await _returns.CancelAsync(id, input ?? new CancelDocument(null), ct)).ToNoContent();
}
