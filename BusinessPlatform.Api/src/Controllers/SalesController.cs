/*
 * Routes sales work for a tenant with the pos feature to five injected services. Invoices, their
 * delivery and correction, serials, lots and the EMI book go to the sales service, exchanges go to
 * the exchange service, and returns and quotations go to their own services. Listings return the
 * service value through Ok, while writes and single-item reads pass a result to ApiResults.
 * Invoice reads, creation and correction go through WithLinkAsync, which adds the public link
 * token from the link source when one exists. Cancel actions supply an empty CancelDocument when
 * no body is sent.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using BusinessPlatform.Api.Approvals;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Approvals;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// RequiresFeature sits on the class, so the pos gate covers every action below. Per-action
/// AlsoRequires and OwnerApproval attributes are added to it rather than replacing it.
/// </summary>
[ApiController]
[Route("api/sales")]
[RequiresFeature("pos")]
public sealed class SalesController : TenantControllerBase
{
    /// <summary>Rate-limit policy for the exchange preview endpoint.</summary>
    public const string ExchangePreviewRateLimit = "sales-exchange-preview";

    /// <summary>
    /// Each service owns one area. The only action that uses two dependencies at once does so
    /// through WithLinkAsync, which pairs a sales result with the link source.
    /// </summary>
    private readonly ISalesService _sales;
    private readonly ISalesReturnService _returns;
    private readonly ISalesExchangeService _exchanges;
    private readonly IQuotationService _quotations;
    private readonly IInvoiceLinkSource _links;

    /// <summary>
    /// Dependencies arrive by constructor injection and are stored unchanged. The controller keeps
    /// no other state, so each request works only through these services.
    /// </summary>
    public SalesController(ISalesService sales, ISalesReturnService returns, ISalesExchangeService exchanges,
        IQuotationService quotations, IInvoiceLinkSource links)
    {
        _sales = sales;
        _returns = returns;
        _exchanges = exchanges;
        _quotations = quotations;
        _links = links;
    }

    /// <summary>
    /// Paging defaults to page 1 with 25 rows. The query values go into PageRequest positionally,
    /// with ProductId and PartyId passed as named arguments. A call with no query string therefore
    /// sends page 1, size 25 and every filter null.
    /// </summary>
    [HttpGet("invoices")]
    public async Task<IActionResult> List([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] string? filter = null, [FromQuery] string? sort = null,
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        [FromQuery] Guid? productId = null, [FromQuery] Guid? partyId = null,
        CancellationToken ct = default)
        => Ok(await _sales.ListAsync(new PageRequest(page, pageSize, search, filter, sort, from, to,
            ProductId: productId, PartyId: partyId), ct));

    /// <summary>
    /// This uses the same paging and filter fields as the invoice list but omits product and party.
    /// courier and codOnly travel as separate arguments, and codOnly defaults to false.
    /// </summary>
    [HttpGet("invoices/courier-labels")]
    public async Task<IActionResult> CourierLabels([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] string? filter = null, [FromQuery] string? sort = null,
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        [FromQuery] string? courier = null, [FromQuery] bool codOnly = false, CancellationToken ct = default)
        => Ok(await _sales.CourierLabelsAsync(new PageRequest(page, pageSize, search, filter, sort, from, to),
            courier: courier, codOnly: codOnly, ct: ct));

    /// <summary>The EMI instalment book in one round trip. `filter` narrows the book;
    /// `partyId` drills it to one buyer.</summary>
    [HttpGet("emi")]
    public async Task<IActionResult> EmiBook([FromQuery] string? filter, [FromQuery] Guid? partyId, CancellationToken ct)
        => Ok(await _sales.EmiBookAsync(filter, ct, partyId));

    /// <summary>
    /// variantId and warehouseId are optional and reach the service as null when absent. Unlike the
    /// list endpoints, the result is mapped through ApiResults rather than wrapped by Ok.
    /// </summary>
    [HttpGet("serials")]
    public async Task<IActionResult> Serials([FromQuery] Guid productId, [FromQuery] Guid? variantId,
        [FromQuery] Guid? warehouseId, CancellationToken ct)
        => ApiResults.ToOk(await _sales.SerialsAsync(productId, variantId, warehouseId, ct));

    /// <summary>
    /// Takes the same parameters as serials and follows the same result mapping, but queries lots
    /// instead.
    /// </summary>
    [HttpGet("lots")]
    public async Task<IActionResult> Lots([FromQuery] Guid productId, [FromQuery] Guid? variantId,
        [FromQuery] Guid? warehouseId, CancellationToken ct)
        => ApiResults.ToOk(await _sales.LotsAsync(productId, variantId, warehouseId, ct));

    /// <summary>
    /// This route uses a literal path. Because the invoice id route requires a GUID, "summary" and
    /// "courier-labels" can never be read as an id.
    /// </summary>
    [HttpGet("invoices/summary")]
    public async Task<IActionResult> InvoicesSummary(CancellationToken ct)
        => Ok(await _sales.SummaryAsync(ct));

    /// <summary>
    /// The invoice is fetched first and then handed to WithLinkAsync. A failed lookup therefore
    /// reaches ApiResults unchanged, and no link lookup is made.
    /// </summary>
    [HttpGet("invoices/{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await WithLinkAsync(await _sales.GetAsync(id, ct), ct));

    /// <summary>
    /// A new invoice goes through the same link step. The response carries a token only if the link
    /// source already holds one for the new invoice's id.
    /// </summary>
    [HttpPost("invoices")]
    public async Task<IActionResult> Create([FromBody] CreateSalesInvoice input, CancellationToken ct)
        => ApiResults.ToOk(await WithLinkAsync(await _sales.CreateAsync(input, ct), ct));

    /// <summary>
    /// Only input.Stage is forwarded to the service, and the outcome is mapped through ToNoContent
    /// rather than returning the invoice.
    /// </summary>
    [HttpPost("invoices/{id:guid}/delivery-stage")]
    public async Task<IActionResult> SetDeliveryStage(Guid id, [FromBody] SetDeliveryStage input, CancellationToken ct)
        => ApiResults.ToNoContent(await _sales.SetDeliveryStageAsync(id, input.Stage, ct));

    /// <summary>Save the dispatch details of an invoice; the saved dispatch is returned.
    /// The stage itself saves through delivery-stage.</summary>
    [HttpPut("invoices/{id:guid}/dispatch")]
    public async Task<IActionResult> SetDispatch(Guid id, [FromBody] ChallanDispatch input, CancellationToken ct)
        => ApiResults.ToOk(await _sales.SetDispatchAsync(id, input, ct));

    /// <summary>Mark an invoice as delivered; the updated invoice is returned.</summary>
    [HttpPost("invoices/{id:guid}/delivered")]
    public async Task<IActionResult> MarkDelivered(Guid id, [FromBody] MarkDelivered input, CancellationToken ct)
        => ApiResults.ToOk(await _sales.MarkDeliveredAsync(id, input, ct));

    /// <summary>The parcel came back undelivered — owner-approved.</summary>
    [HttpPost("invoices/{id:guid}/parcel-returned")]
    [OwnerApproval(ApprovalKind.ReturnUndelivered)]
    public async Task<IActionResult> ParcelReturned(Guid id, [FromBody] ReturnParcel input, CancellationToken ct)
        => ApiResults.ToNoContent(await _sales.ReturnUndeliveredAsync(id, input, ct));

    /// <summary>
    /// Owner-approved cancel of an invoice.
    /// </summary>
    [HttpPost("invoices/{id:guid}/cancel")]
    [OwnerApproval(ApprovalKind.CancelSalesInvoice)]
    public async Task<IActionResult> CancelInvoice(Guid id, [FromBody] CancelDocument? input, CancellationToken ct = default)
        => ApiResults.ToNoContent(await _sales.CancelAsync(id, input ?? new CancelDocument(), ct));

    /// <summary>Owner-approved correction of an invoice; Sales.Create is still required.
    /// The corrected invoice is returned with its public link.</summary>
    [HttpPost("invoices/{id:guid}/correct")]
    [AlsoRequires("Sales.Create")]
    [OwnerApproval(ApprovalKind.CorrectCancelledInvoice)]
    public async Task<IActionResult> CorrectInvoice(Guid id, [FromBody] CorrectSalesInvoice input, CancellationToken ct = default)
        => ApiResults.ToOk(await WithLinkAsync(await _sales.CorrectAsync(id, input, ct), ct));

    /// <summary>Exchange units on an invoice; Sales.Create is required too.</summary>
    [HttpPost("invoices/{id:guid}/exchange")]
    [AlsoRequires("Sales.Create")]
    public async Task<IActionResult> Exchange(Guid id, [FromBody] ExchangeInput input, CancellationToken ct = default)
        => ApiResults.ToOk(await _exchanges.ExchangeAsync(id, input, ct));

    /// <summary>
    /// Preview of an exchange: the same result shape as the real exchange, rate-limited.
    /// </summary>
    [HttpPost("invoices/{id:guid}/exchange/preview")]
    [EnableRateLimiting(ExchangePreviewRateLimit)]
    [AlsoRequires("Sales.Create")]
    public async Task<IActionResult> ExchangePreview(Guid id, [FromBody] ExchangeInput input, CancellationToken ct = default)
        => ApiResults.ToOk(await _exchanges.PreviewAsync(id, input, ct));

    /// <summary>Reverse an exchange (owner-approved); Sales.Return is required too.</summary>
    [HttpPost("invoices/{id:guid}/exchange/cancel")]
    [AlsoRequires("Sales.Return")]
    [OwnerApproval(ApprovalKind.CancelExchange)]
    public async Task<IActionResult> CancelExchange(Guid id, [FromBody] CancelDocument? input, CancellationToken ct = default)
        => ApiResults.ToNoContent(await _exchanges.CancelExchangeAsync(id, input ?? new CancelDocument(), ct));

    // ---- Sales returns ---------------------------------------------------

    [HttpGet("returns")]
    public async Task<IActionResult> ListReturns([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _returns.ListAsync(new PageRequest(page, pageSize, null, null, null, from, to), ct));

    /// <summary>
    /// A single return is mapped straight through ApiResults without the link step, so no public
    /// token is added.
    /// </summary>
    [HttpGet("returns/{id:guid}")]
    public async Task<IActionResult> GetReturn(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await _returns.GetAsync(id, ct));

    /// <summary>
    /// The created return's result is passed to ApiResults as the service produced it.
    /// </summary>
    [HttpPost("returns")]
    public async Task<IActionResult> CreateReturn([FromBody] CreateSalesReturn input, CancellationToken ct)
        => ApiResults.ToOk(await _returns.CreateAsync(input, ct));

    /// <summary>
    /// A missing body becomes an empty CancelDocument, so the service never receives a null input.
    /// The same pattern is used by invoice and exchange cancellation.
    /// </summary>
    [HttpPost("returns/{id:guid}/cancel")]
    [OwnerApproval(ApprovalKind.CancelSalesReturn)]
    public async Task<IActionResult> CancelReturn(Guid id, [FromBody] CancelDocument? input, CancellationToken ct = default)
        => ApiResults.ToNoContent(await _returns.CancelAsync(id, input ?? new CancelDocument(), ct));

    // ---- Quotations ---------------------------------------------------------

    [HttpGet("quotations")]
    public async Task<IActionResult> ListQuotations([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        CancellationToken ct = default)
        => Ok(await _quotations.ListAsync(new PageRequest(page, pageSize, search, null, null, from, to), ct));

    /// <summary>
    /// Quotation lookups also skip WithLinkAsync, so their response never carries a public token.
    /// </summary>
    [HttpGet("quotations/{id:guid}")]
    public async Task<IActionResult> GetQuotation(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await _quotations.GetAsync(id, ct));

    /// <summary>
    /// The same CreateQuotation shape serves both creation here and the full replacement in
    /// UpdateQuotation.
    /// </summary>
    [HttpPost("quotations")]
    public async Task<IActionResult> CreateQuotation([FromBody] CreateQuotation input, CancellationToken ct)
        => ApiResults.ToOk(await _quotations.CreateAsync(input, ct));

    /// <summary>Replace a quotation's contents.</summary>
    [HttpPut("quotations/{id:guid}")]
    public async Task<IActionResult> UpdateQuotation(Guid id, [FromBody] CreateQuotation input, CancellationToken ct)
        => ApiResults.ToOk(await _quotations.UpdateAsync(id, input, ct));

    /// <summary>Convert a quotation into a sales invoice.</summary>
    [HttpPost("quotations/{id:guid}/convert")]
    public async Task<IActionResult> ConvertQuotation(Guid id, [FromBody] ConvertQuotation? input, CancellationToken ct = default)
        => ApiResults.ToOk(await _quotations.ConvertAsync(id, input ?? new(), ct));

    // Echo the invoice's public link token when one has been issued.
    private async Task<Result<SalesInvoiceDto>> WithLinkAsync(Result<SalesInvoiceDto> r, CancellationToken ct)
    {
        // The && short-circuits, so a failed result is returned as is and the link source is never
        // asked. On success, the pattern `is { } token` matches only a non-null token, and the
        // `with` expression then builds a copy of the invoice with PublicToken set. For example, a
        // successful invoice with no issued token comes back as the original r, while one whose
        // token is found comes back as a new success that carries it.
        return r.IsSuccess && await _links.TokenForAsync(r.Value.Id, ct) is { } token
            ? Result.Success(r.Value with { PublicToken = token })
            : r;
    }
}
