using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Hardware;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BusinessPlatform.Api.Controllers;

// The public storefront for the desktop machines we sell standalone. No account
// anywhere: catalogue and stock are what a shopper browses anonymously, and an
// order is placed by a visitor who never signs in.
[ApiController]
[AllowAnonymous]
[Route("api/hardware")]
public sealed class HardwareStoreController : ControllerBase
{
    private readonly IHardwareService _hardware;

    public HardwareStoreController(IHardwareService hardware)
    {
        _hardware = hardware;
    }

    // The storefront: catalogue, stock, the public decision inputs, settings.
    [HttpGet("store")]
    [EnableRateLimiting("public-read")]
    public async Task<IActionResult> Store(CancellationToken ct)
    {
        // The store result is returned as it is, with no Result wrapper, so failures here come out
        // as exceptions rather than problem responses.
        var store = await _hardware.StoreAsync(ct);
        return Ok(store);
    }

    // Place a standalone sale of hardware as a prospective desktop customer.
    // Rate-limited on its own checkout budget: this is the write a scraper would
    // use to walk stock and submit orders.
    [HttpPost("orders")]
    [EnableRateLimiting("public-checkout")]
    public async Task<IActionResult> PlaceOrder([FromBody] HardwareOrderInput input,
        CancellationToken ct)
    {
        // The shopper's browser, read here where the request is in scope. The
        // application layer cannot reach it.
        var tracking = input.Tracking;
        if (tracking is not null)
        {
            // Both values are overwritten, so anything the client sent for UserAgent or IpAddress
            // is ignored. When Tracking is null, none of this is recorded.
            input = input with
            {
                Tracking = tracking with
                {
                    UserAgent = Request.Headers.UserAgent.ToString() is { Length: > 0 } ua
                        ? ua[..Math.Min(400, ua.Length)] : null,
                    IpAddress = MarketingController.ClientIpOf(HttpContext),
                },
            };
        }
        var result = await _hardware.PlaceOrderAsync(input, ct);
        return ApiResults.ToOk(result);
    }

    // The buyer's view of their own order, confirmed by the code they were shown.
    [HttpGet("orders/{id:guid}")]
    [EnableRateLimiting("public-lookup")]
    public async Task<IActionResult> Order(Guid id, [FromQuery] string? code,
        CancellationToken ct)
    {
        // A missing code is passed on as "", so the service decides the lookup, and this route
        // never rejects it as a bad request.
        var result = await _hardware.GetBuyerOrderAsync(id, code ?? "", ct);
        return ApiResults.ToOk(result);
    }
}
