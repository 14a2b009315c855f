using BusinessPlatform.Application.Marketing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The landing page's customer reviews — the published ones. Visitors only; the
/// platform manages them (<see cref="PlatformReviewsController"/>).
/// </summary>
[ApiController, Route("api/public/reviews")]
public sealed class PublicReviewsController(ICustomerReviewService reviews) : ControllerBase
{
    /// <summary>
    /// Anonymous reads go through the public-read rate limit, because anyone can call this.
    /// </summary>
    [HttpGet, AllowAnonymous]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("public-read")]
    public async Task<IActionResult> List(CancellationToken ct) => Ok(await reviews.ListPublishedAsync(ct));
}
