/*
 * Anonymous endpoint that passes a visitor's checkout details to ICheckoutAttemptService and
 * answers 204 with no body unless the service throws. It uses the signup-lead rate-limit policy
 * name and caps request bodies at 8 KB.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Marketing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Where a visitor left checkout — the public site reaching us anonymously.</summary>
[ApiController]
[Route("api/public/checkout-attempts")]
public sealed class PublicCheckoutAttemptsController : ControllerBase
{
    private readonly ICheckoutAttemptService _checkouts;

    public PublicCheckoutAttemptsController(ICheckoutAttemptService checkouts) => _checkouts = checkouts;

    [HttpPost]
    [AllowAnonymous]
    [EnableRateLimiting(PublicSignupLeadsController.RateLimit)] // same bucket as signup leads
    [RequestSizeLimit(8 * 1024)]
    public async Task<IActionResult> Capture([FromBody] CaptureCheckoutInput input, CancellationToken ct)
    {
        // The service's return is ignored; nothing about the outcome reaches the caller.
        await _checkouts.CaptureLicenceAsync(input, ct);
        return NoContent();
    }
}
