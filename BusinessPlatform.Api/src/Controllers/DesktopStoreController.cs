using System.Linq;
using System.Net.Sockets;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Subscriptions;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Primitives;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Public desktop shop: the license plans, orders, coupon previews and order claims — each
/// gated by a per-IP rate limit.
///
/// CHECKOUT HAS NO LOGIN: every endpoint here is open to anonymous callers.
/// </summary>
[ApiController]
[AllowAnonymous]
[Route("api/desktop/store")]
public sealed class DesktopStoreController : ControllerBase
{
    private readonly IDesktopLicenseSalesService _sales;

    public DesktopStoreController(IDesktopLicenseSalesService sales) => _sales = sales;

    /// <summary>
    /// Reads go through the "public-read" limiter rather than the checkout or lookup ones.
    /// </summary>
    [HttpGet]
    [EnableRateLimiting("public-read")]
    public async Task<IActionResult> Store(CancellationToken ct)
        => Ok(await _sales.StoreAsync(ct));

    /// <summary>
    /// Places an order. Goes through the per-IP "checkout" limiter.
    /// </summary>
    [HttpPost("orders")]
    [EnableRateLimiting("public-checkout")]
    public async Task<IActionResult> PlaceOrder(DesktopOrderInput input, CancellationToken ct)
    {
        // Stamp the anonymous visitor's own attribution (request headers) onto the order — never the client's.
        if (input.Tracking is { } t)
            input = input with
            {
                Tracking = t with
                {
                    UserAgent = Request.Headers.UserAgent.ToString() is { Length: > 0 } ua ? ua[..Math.Min(400, ua.Length)] : null,
                    IpAddress = MarketingController.ClientIpOf(HttpContext),
                },
            };

        // Tracking is rewritten only when the client sent one. A null Tracking stays null, so the
        // order then carries no user agent or IP. An empty User-Agent header is stored as null,
        // and a longer one keeps its first 400 characters.
        return ApiResults.ToOk(await _sales.PlaceOrderAsync(input, ct));
    }

    /// <summary>Previews a coupon against a plan and product; the inputs are clipped to a bounded length.</summary>
    [HttpGet("coupon")]
    [EnableRateLimiting("public-lookup")]
    public async Task<IActionResult> PreviewCoupon(
        [FromQuery] string code, [FromQuery] string planCode, [FromQuery] string product, CancellationToken ct)
        => Ok(await _sales.PreviewCouponAsync(Clip(code, 64), Clip(planCode, 64), Clip(product, 16), ct));

    /// <summary>
    /// Turns null into "" and cuts anything longer than max down to its first max characters. A
    /// 70-character code with max 64 keeps its first 64; a value at or under max passes through
    /// unchanged.
    /// </summary>
    private static string Clip(string? value, int max) => string.IsNullOrEmpty(value) || value.Length <= max ? value ?? "" : value[..max];


    /// <summary>
    /// Claims an order by its id. Throttled per IP by the "public-lookup" limiter.
    /// </summary>
    [HttpPost("orders/{id:guid}/claim")]
    [EnableRateLimiting("public-lookup")]
    public async Task<IActionResult> Claim(Guid id, DesktopOrderClaimInput input, CancellationToken ct)
        => Ok(await _sales.ClaimOrderAsync(id, input, ct));
}
