using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Marketing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Anonymous tutorial videos — <c>GET /api/public/videos</c> drives the
/// tutorial panel in POS & the other operational site. Anonymous,
/// rate-limited (public-read), read-only; the result is edited in Admin UI on
/// <c>/api/admin/platform/videos</c>.</summary>
[ApiController]
[Route("api/public/videos")]
public sealed class PublicVideosController : ControllerBase
{
    private readonly ITutorialVideoService _videos;
    public PublicVideosController(ITutorialVideoService videos) => _videos = videos;

    /// <summary>
    /// The anonymity and the public-read rate limit sit on this action, not on the class. A new
    /// action added to this controller gets neither attribute.
    /// </summary>
    [HttpGet]
    [AllowAnonymous]
    [EnableRateLimiting("public-read")]
    public async Task<IActionResult> List(CancellationToken ct)
        => Ok(await _videos.ListPublishedAsync(ct));
}

/// <summary>The platform owner's tutorial-video administration, feeding
/// <c>GET /api/public/videos</c>. Strictly platform-admin (every <c>/api/admin/platform/*</c>
/// route is).</summary>
[ApiController]
[Authorize]
[Route("api/admin/platform/videos")]
public sealed class PlatformVideosController : ControllerBase
{
    private readonly ITutorialVideoService _videos;
    public PlatformVideosController(ITutorialVideoService videos) => _videos = videos;

    /// <summary>
    /// This lists every video, including unpublished ones. The public list is limited to published
    /// videos.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct) => Ok(await _videos.ListAllAsync(ct));

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] UpsertTutorialVideoInput input, CancellationToken ct)
        => ApiResults.ToOk(await _videos.CreateAsync(input, ct));

    /// <summary>
    /// Create and update take the same input type. The route id, not a field in the body, selects
    /// the row to update.
    /// </summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpsertTutorialVideoInput input, CancellationToken ct)
        => ApiResults.ToOk(await _videos.UpdateAsync(id, input, ct));

    /// <summary>
    /// On success the response has no body (204). A failed service result is translated by
    /// ApiResults.
    /// </summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await _videos.DeleteAsync(id, ct));

    // POST /api/admin/platform/videos/upload — issues an upload ticket for a tutorial video file.
    [HttpPost("upload")]
    public IActionResult Upload([FromBody] TutorialUploadRequest input) => ApiResults.ToOk(_videos.CreateUploadTicket(input));
}
