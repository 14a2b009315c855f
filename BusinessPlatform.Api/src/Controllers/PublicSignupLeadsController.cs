using System.Text.Json;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Marketing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Npgsql;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Where the public site records the people who did not finish signing up.
///
/// <para>The browser sends what only it knows; this handler adds the caller's address,
/// its approximate location and the user agent.</para>
/// </summary>
[ApiController]
[Route("api/public/signup-leads")]
public sealed class PublicSignupLeadsController : ControllerBase
{
    public const string RateLimit = "signup-lead";

    private readonly ISignupLeadService _leads;

    public PublicSignupLeadsController(ISignupLeadService leads) => _leads = leads;

    /// <summary>
    /// Nothing is returned. A lead that fails validation is answered exactly like one that was
    /// recorded — the form cannot be used to test an address, and cannot be complained about.
    /// </summary>
    [HttpPost]
    [AllowAnonymous]
    [EnableRateLimiting(RateLimit)]
    [RequestSizeLimit(8 * 1024)] // a name, a region and an answer — never a payload worth measuring
    public async Task<IActionResult> Capture([FromBody] CaptureSignupLeadInput input, CancellationToken ct)
    {
        var geo = ClientGeo.Of(HttpContext);
        await _leads.CaptureAsync(input, new LeadOrigin(
            IpAddress: HttpContext.Connection.RemoteIpAddress?.ToString(),
            Country: geo?.Country,
            City: geo?.City,
            UserAgent: Request.Headers.UserAgent.ToString()), ct);

        return NoContent();
    }
}
