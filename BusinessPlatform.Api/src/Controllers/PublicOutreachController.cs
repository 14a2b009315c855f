using BusinessPlatform.Application.Messaging;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The link redeemed inside a platform campaign's message: a public click stamp plus the
/// STOP path. The id is the opaque ShortId form; anything that doesn't decode or resolve
/// is a NotFound.
/// </summary>
[ApiController]
[AllowAnonymous]
[EnableRateLimiting("public-read")]
[Route("api/public/outreach")]
public sealed class PublicOutreachController : ControllerBase
{
    private readonly IPlatformCampaignService _campaigns;

    public PublicOutreachController(IPlatformCampaignService campaigns)
    {
        _campaigns = campaigns;
    }

    [HttpGet("click/{id}")]
    public async Task<IActionResult> Click(string id, CancellationToken ct)
    {
        // An id that does not decode never reaches the service, so malformed and unknown links
        // both answer NotFound.
        if (!ShortId.TryDecode(id, out var recipientId)) return NotFound();
        // A null destination means the recipient did not resolve; the click is stamped only inside
        // the service.
        var destination = await _campaigns.RegisterClickAsync(recipientId, ct);
        return destination is null ? NotFound() : Ok(new { destination });
    }

    /// <summary>
    /// POST rather than GET, so a link prefetcher following the message cannot unsubscribe anyone.
    /// </summary>
    [HttpPost("unsubscribe/{id}")]
    public async Task<IActionResult> Unsubscribe(string id, CancellationToken ct)
    {
        if (!ShortId.TryDecode(id, out var recipientId)) return NotFound();
        // False from the service maps to NotFound, same as an undecodable id.
        return await _campaigns.UnsubscribeAsync(recipientId, ct) ? Ok(new { ok = true }) : NotFound();
    }
}
