using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Public;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The customer-facing, tokenised, read-only endpoints
/// ("Public share pages"). Anonymous — the secret is the unguessable token,
/// not a login; the service answers not-found for an unknown or revoked one,
/// deliberately without saying which.
/// </summary>
[ApiController]
[AllowAnonymous]
// Bounded READ windows only (Art. IX). The buyer ACTIONS sit below and
// stamp their own, tighter window over the read one.
[Route("api/public")]
[EnableRateLimiting("public-read")]
public sealed class PublicController : ControllerBase
{
    /// <summary>
    /// The controller extends ControllerBase, not the tenant base, because the tenant comes from
    /// the token or slug, not from a login.
    /// </summary>
    private readonly IPublicService _public;
    public PublicController(IPublicService svc) { _public = svc; }

    /// <summary>
    /// Token lookups use only the read window, and an unknown token gets the same not-found as a
    /// revoked one.
    /// </summary>
    [HttpGet("invoices/{token}")]
    public async Task<IActionResult> Invoice(string token, CancellationToken ct) =>
        ApiResults.ToOk(await _public.InvoiceAsync(token, ct));

    /// <summary>The public list of shops that turned their storefront ON,
    /// optionally filtered by area, district and thana.</summary>
    [HttpGet("shops")]
    public async Task<IActionResult> Shops([FromQuery] int take = 60,
        [FromQuery] string? area = null, [FromQuery] string? district = null,
        [FromQuery] string? thana = null, CancellationToken ct = default)
    {
        // Bound the query strings themselves (Art. IX): area and thana are
        // capped at 80 chars, district at 60.
        // Null passes through untouched (no filter at all).
        static string? Clip(string? s, int max) =>
            s is null ? null : s[..Math.Min(s.Length, max)];
        // Each filter is cut, not rejected: a 100-char area searches on its first 80 chars. The
        // take value is passed on unclamped, so bounding it is left to the service.
        return Ok(await _public.ListShopsAsync(take,
            Clip(area, 80), Clip(district, 60), Clip(thana, 80), ct));
    }

    /// <summary>The cross-shop "recently registered" feed: the newest
    /// storefront shops.</summary>
    [HttpGet("recent-signups")]
    public async Task<IActionResult> RecentSignups([FromQuery] int take = 20, CancellationToken ct = default) =>
        Ok(await _public.RecentSignupsAsync(take, ct));

    /// <summary>
    /// The slug picks the tenant. What is shown for a shop whose storefront is off is left to the
    /// service.
    /// </summary>
    [HttpGet("shops/{slug}")]
    public async Task<IActionResult> Shop(string slug, CancellationToken ct) =>
        ApiResults.ToOk(await _public.ShopAsync(slug, ct));

    /// <summary>
    /// A due lookup is a POST with a body, so the query stays out of the URL. It uses the tighter
    /// lookup window, and a missing body or query becomes an empty string.
    /// </summary>
    [HttpPost("shops/{slug}/due")]
    [EnableRateLimiting("public-lookup")]
    public async Task<IActionResult> Due(string slug, [FromBody] PublicLookup input, CancellationToken ct) =>
        ApiResults.ToOk(await _public.DueCheckAsync(slug, input?.Query ?? "", ct));

    /// <summary>
    /// Same shape as the due lookup: the tighter lookup window, and a null query is sent as "".
    /// </summary>
    [HttpPost("shops/{slug}/warranty")]
    [EnableRateLimiting("public-lookup")]
    public async Task<IActionResult> Warranty(string slug, [FromBody] PublicLookup input, CancellationToken ct) =>
        ApiResults.ToOk(await _public.WarrantyCheckAsync(slug, input?.Query ?? "", ct));

    // The buyer-facing storefront: the shop's catalogue + public deals.
    [HttpGet("shops/{slug}/store")]
    public async Task<IActionResult> Store(string slug, [FromQuery] string? search,
        [FromQuery] Guid? category, [FromQuery] int page = 1, CancellationToken ct = default) =>
        ApiResults.ToOk(await _public.StoreAsync(slug, search, category, page, ct));

    // Place an order — a bounded buyer action (Art. IX), so a tighter window.
    [HttpPost("shops/{slug}/orders")]
    [EnableRateLimiting("public-lookup")]
    public async Task<IActionResult> Order(string slug, [FromBody] PublicOrderInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _public.PlaceOrderAsync(slug, input, ct));

    /// <summary>Check a typed coupon code against a cart WITHOUT placing an
    /// order: the verdict plus the cart's discount, so the storefront can
    /// show "−৳X" and gate the Place-order button.</summary>
    [HttpPost("shops/{slug}/coupon")]
    [EnableRateLimiting("public-checkout")]
    public async Task<IActionResult> Coupon(string slug, [FromBody] PublicOrderInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _public.CheckCouponAsync(slug, input, ct));
}
