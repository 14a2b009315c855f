/*
 * Serves a tenant's courier accounts, parcel dispatch, tracking and delivery lists, and takes the
 * couriers' status callbacks without a login. Every action delegates to the courier dispatch
 * service; the controller itself only hides or picks out the webhook token. For callbacks it reads
 * the raw body and the credential the provider presents, hands both to the service, and lets the
 * service's answer set the status code and any extra response headers.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Courier;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Courier accounts, dispatch and tracking. The account list leaves the webhook token out.</summary>
[ApiController]
[Route("api/couriers")]
public sealed class CouriersController : TenantControllerBase
{
    private ICourierDispatchService _couriers;

    public CouriersController(ICourierDispatchService couriers) => _couriers = couriers;

    [HttpGet("accounts")]
    public async Task<IActionResult> Accounts(CancellationToken ct)
        => Ok((await _couriers.ListAccountsAsync(ct)).Select(a => a with { WebhookToken = "" }).ToList());

    // The webhook address and token of one account, for setting up the courier's callback.
    [HttpGet("accounts/{id:guid}/webhook")]
    public async Task<IActionResult> Webhook(Guid id, CancellationToken ct)
    {
        // The account is found by filtering the full list in memory; an id not in it gives 404.
        var account = (await _couriers.ListAccountsAsync(ct)).FirstOrDefault(a => a.Id == id);
        // Only the path and token go back, as an anonymous object.
        return account is null ? NotFound() : Ok(new { account.WebhookPath, account.WebhookToken });
    }

    [HttpPut("accounts")]
    public async Task<IActionResult> Save([FromBody] SaveCourierAccount input, CancellationToken ct)
        => (await _couriers.SaveAccountAsync(input, ct)).ToOk();

    [HttpDelete("accounts/{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
        => (await _couriers.DeleteAccountAsync(id, ct)).ToNoContent();

    [HttpPost("accounts/{id:guid}/test")]
    public async Task<IActionResult> Test(Guid id, CancellationToken ct)
        => (await _couriers.TestAccountAsync(id, ct)).ToOk();

    [HttpPost("shipments")]
    public async Task<IActionResult> Dispatch([FromBody] DispatchParcelInput input, CancellationToken ct)
        => (await _couriers.DispatchAsync(input, ct)).ToOk();

    [HttpGet("shipments")]
    public async Task<IActionResult> Shipments([FromQuery] Guid invoiceId, CancellationToken ct)
        => Ok(await _couriers.ShipmentsForInvoiceAsync(invoiceId, ct));

    [HttpPost("shipments/{id:guid}/sync")]
    public async Task<IActionResult> Sync(Guid id, CancellationToken ct)
        => (await _couriers.SyncAsync(id, ct)).ToOk();

    [HttpGet("fraud-check")]
    public async Task<IActionResult> FraudCheck([FromQuery] string? phone, CancellationToken ct)
        => (await _couriers.FraudCheckAsync(phone, ct)).ToOk();

    [HttpGet("redx-areas")]
    public async Task<IActionResult> RedxAreas(CancellationToken ct)
        => (await _couriers.RedxAreasAsync(ct)).ToOk();

    /// <summary>
    /// The query values are packed into a DeliveryQuery in a different order from the parameters;
    /// page and pageSize default to 1 and 25.
    /// </summary>
    [HttpGet("deliveries")]
    public async Task<IActionResult> Deliveries([FromQuery] string? tab, [FromQuery] string? provider,
        [FromQuery] string? search, [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default)
        => (await _couriers.DeliveriesAsync(new DeliveryQuery(tab, provider, search, from, to, page, pageSize), ct)).ToOk();
}

/// <summary>
/// Derives from ControllerBase rather than TenantControllerBase and allows anonymous calls, so
/// checking the credential is left to HandleWebhookAsync.
/// </summary>
[ApiController]
[Route("api/couriers/webhooks"), AllowAnonymous]
public sealed class CourierWebhooksController : ControllerBase
{
    private ICourierDispatchService _couriers;

    public CourierWebhooksController(ICourierDispatchService couriers) => _couriers = couriers;

    /// <summary>
    /// Receives a courier's delivery-status callback. It needs no login — the service checks the
    /// per-account token or signature and decides the status code; its extra headers are passed on.
    /// </summary>
    [HttpPost("{provider}/{accountId:guid}"), RequestSizeLimit(64 * 1024)]
    public async Task<IActionResult> Receive(string provider, Guid accountId, [FromQuery] string? token, CancellationToken ct)
    {
        // An unknown provider name, matched case-insensitively, returns 404 before the body is
        // read.
        if (!Enum.TryParse<Domain.Courier.CourierProvider>(provider, ignoreCase: true, out var p))
        {
            return NotFound();
        }

        // The whole body is read into one string for the service; RequestSizeLimit caps it at 64 ×
        // 1024 = 65,536 bytes.
        using var reader = new StreamReader(Request.Body);
        var body = await reader.ReadToEndAsync(ct);
        var authorization = Request.Headers.Authorization.ToString();

        // Pathao signs with its own header; the other couriers present the account's token as a bearer token.
        var presented = p == Domain.Courier.CourierProvider.Pathao ? Request.Headers["X-PATHAO-Signature"].ToString()
            : authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization["Bearer ".Length..].Trim()
            : null;

        // An empty credential, such as a missing signature header or a bare "Bearer " with nothing
        // after it, becomes null; the query-string token is passed separately. For "Bearer  abc "
        // the slice after seven characters is trimmed to "abc".
        var (status, extraHeaders) = await _couriers.HandleWebhookAsync(p, accountId, string.IsNullOrEmpty(presented) ? null : presented, token, body, ct);

        foreach (var pair in extraHeaders)
        {
            // Assigning by key replaces any header of the same name already set.
            Response.Headers[pair.Key] = pair.Value;
        }

        // Only 200 and 202 carry the {status: "success"} body; any other code is sent with no
        // body.
        return StatusCode(status, status == StatusCodes.Status200OK || status == StatusCodes.Status202Accepted
            ? new { status = "success" }
            : null);
    }
}
