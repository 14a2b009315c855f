using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Public;
using BusinessPlatform.Domain.Sales;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The shopkeeper's own storefront — what the shop shows publicly, which products are
/// listed, and the orders that came in. The shop's URL itself is the one endpoint in
/// <see cref="PublicLinksController"/>: it is the public contract and lives there.
/// </summary>
[ApiController]
[Route("api/store")]
public sealed class StoreController : TenantControllerBase
{
    private readonly IStoreAdminService _store;
    private readonly IPublicLinkTokens _tokens;

    public StoreController(IStoreAdminService store, IPublicLinkTokens tokens)
    {
        _store = store;
        _tokens = tokens;
    }

    /// <summary>
    /// Returned as plain Ok without a result wrapper, so this read has no failure branch here.
    /// </summary>
    [HttpGet("settings")]
    public async Task<IActionResult> Settings(CancellationToken ct) => Ok(await _store.GetSettingsAsync(ct));

    [HttpPut("settings")]
    public async Task<IActionResult> SaveSettings([FromBody] PublicLinksSettingsDto input, CancellationToken ct)
        => (await _store.SaveSettingsAsync(input, ct)).ToOk();

    /// <summary>
    /// Every active product, whether or not it is listed — the page that manages the
    /// listing needs both the shelf and the rest of the stock. <paramref name="search"/>
    /// is the only filter, so the search runs against the shop and not a screen's worth
    /// of rows held in the browser.
    /// </summary>
    [HttpGet("products")]
    public async Task<IActionResult> Products([FromQuery] string? search, [FromQuery] bool onlyListed = false,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 50, CancellationToken ct = default)
        => Ok(await _store.ProductsAsync(search, onlyListed, page, pageSize, ct));

    /// <summary>
    /// Returns no content on success; the caller reloads the product list to see the new listing.
    /// </summary>
    [HttpPut("products/visibility")]
    public async Task<IActionResult> SetVisibility([FromBody] SetStoreVisibility input, CancellationToken ct)
        => (await _store.SetVisibilityAsync(input, ct)).ToNoContent();

    /// <summary>
    /// A null status returns orders in every status; paging defaults to 25 rows per page.
    /// </summary>
    [HttpGet("orders")]
    public async Task<IActionResult> Orders([FromQuery] StorefrontOrderStatus? status, [FromQuery] int page = 1,
        [FromQuery] int pageSize = 25, CancellationToken ct = default)
        => Ok(await _store.OrdersAsync(status, page, pageSize, ct));

    /// <summary>Open orders no one has opened yet — the badge that tells the owner to look.</summary>
    [HttpGet("orders/new-count")]
    public async Task<IActionResult> NewCount(CancellationToken ct) => Ok(new { count = await _store.NewOrderCountAsync(ct) });

    /// <summary>
    /// The store sidebar's jump badge — pending and new counted together. A caller
    /// inside the store boundary rather than a permission-gated sales one: it is
    /// asked from the sidebar of every user who can see store orders at all.
    /// </summary>
    [HttpGet("orders/counts")]
    [Api.Security.AnyMember("order badge count only")]
    public async Task<IActionResult> Counts(CancellationToken ct)
        => Ok(await _store.OrderCountsAsync(ct));

    /// <summary>
    /// Only the Status field of the body is passed on, so any other field it carries is ignored.
    /// </summary>
    [HttpPost("orders/{id:guid}/status")]
    public async Task<IActionResult> SetStatus(Guid id, [FromBody] SetStorefrontOrderStatus input, CancellationToken ct)
        => (await _store.SetOrderStatusAsync(id, input.Status, ct)).ToOk();

    /// <summary>
    /// Set the charges before the order is confirmed — the point of the feature is
    /// that the shopkeeper decides how far he will bring, so the number has to be
    /// editable once he has seen the order, not only after he has confirmed it.
    /// </summary>
    [HttpPost("orders/{id:guid}/charges")]
    public async Task<IActionResult> UpdateCharges(Guid id, [FromBody] UpdateStorefrontOrderCharges input, CancellationToken ct)
        => (await _store.UpdateChargesAsync(id, input, ct)).ToOk();

    /// <summary>One order with its lines and its owner's shop details — the print page's source.</summary>
    [HttpGet("orders/{id:guid}")]
    public async Task<IActionResult> Order(Guid id, CancellationToken ct)
        => (await _store.GetOrderAsync(id, ct)).ToOk();

    /// <summary>Correct a pending order — the wrong road, a key the customer mistyped, a line left off.</summary>
    [HttpPut("orders/{id:guid}")]
    public async Task<IActionResult> UpdateOrder(Guid id, [FromBody] UpdateStorefrontOrder input, CancellationToken ct)
        => (await _store.UpdateOrderAsync(id, input, ct)).ToOk();

    /// <summary>
    /// Hand a confirmed order over — the shopkeeper's own close of his side of the
    /// exchange. Until this runs the customer sees "waiting" and the shopkeeper's
    /// page shows the order as simply confirmed, which is how it was handed over.
    /// </summary>
    [HttpPost("orders/{id:guid}/deliver")]
    public async Task<IActionResult> Deliver(Guid id, [FromBody] DeliverStorefrontOrder input, CancellationToken ct)
        => (await _store.DeliverAsync(id, input, ct)).ToOk();

    /// <summary>Turn an order into a quotation the shop can invoice from.</summary>
    [HttpPost("orders/{id:guid}/quotation")]
    public async Task<IActionResult> ToQuotation(Guid id, CancellationToken ct)
        => (await _store.ToQuotationAsync(id, ct)).ToOk();

    /// <summary>
    /// The customer-portal link that opens one invoice. The shopkeeper's cash screen
    /// asks for it when he wants to print a single bill for a customer standing at the
    /// counter: the link follows the bill rather than being built by whoever holds it.
    /// </summary>
    [HttpGet("invoice-link/{invoiceId:guid}")]
    public IActionResult InvoiceLink(Guid invoiceId) => Ok(new { url = _tokens.ForInvoice(invoiceId) });
}
