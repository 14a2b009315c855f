/*
 * Two controllers share the blog service. One reads published posts by slug anonymously under the
 * public-read rate limiter. The other is an authorized authoring API under api/admin/platform/blog
 * that lists, edits and deletes posts and uploads images. Admin writes go through ApiResults,
 * while the public lookup turns a null result into 404 itself.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Media;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Public read-only blog for the marketing site (public-read rate limiter).</summary>
[ApiController]
[Route("api/public/blog")]
public sealed class PublicBlogController : ControllerBase
{
    private readonly IBlogService _blog;
    public PublicBlogController(IBlogService blog) => _blog = blog;

    [HttpGet]
    [AllowAnonymous]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("public-read")]
    public async Task<IActionResult> List(CancellationToken ct) => Ok(await _blog.ListPublishedAsync(ct));

    [HttpGet("{slug}")]
    [AllowAnonymous]
    [Microsoft.AspNetCore.RateLimiting.EnableRateLimiting("public-read")]
    public async Task<IActionResult> Get(string slug, CancellationToken ct)
    {
        var dto = await _blog.GetPublishedAsync(slug, ct);
        // GetPublishedAsync returns a nullable DTO rather than a result object, which is why the
        // null check happens here.
        return dto is null ? NotFound() : Ok(dto);
    }
}

/// <summary>Marketing blog authoring (authenticated platform admins).</summary>
[ApiController]
[Authorize]
[Route("api/admin/platform/blog")]
public sealed class PlatformBlogController : ControllerBase
{
    private readonly IBlogService _blog;
    private readonly IMediaService _media;

    public PlatformBlogController(IBlogService blog, IMediaService media) { _blog = blog; _media = media; }

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct) => Ok(await _blog.ListAllAsync(ct));

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct) => ApiResults.ToOk(await _blog.GetAsync(id, ct));

    /// <summary>
    /// Post bodies are capped at 512 * 1024 = 524,288 bytes, far below the 15 MB image upload
    /// limit.
    /// </summary>
    [HttpPost]
    [RequestSizeLimit(512 * 1024)]
    public async Task<IActionResult> Create([FromBody] UpsertBlogPostInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _blog.CreateAsync(input, ct));

    /// <summary>
    /// Update binds the same input shape as create and takes the post id from the route.
    /// </summary>
    [HttpPut("{id:guid}")]
    [RequestSizeLimit(512 * 1024)]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpsertBlogPostInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _blog.UpdateAsync(id, input, ct));

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct) => ApiResults.ToNoContent(await _blog.DeleteAsync(id, ct));

    /// <summary>Upload a cover/inline image for a blog post.</summary>
    [HttpPost("image")]
    [RequestSizeLimit(15 * 1024 * 1024)]
    public async Task<IActionResult> UploadImage([FromForm] PlatformUploadForm form, CancellationToken ct)
    {
        // This is the same empty-file guard as the billing upload, so nothing reaches the media
        // service without a non-empty file.
        if (form.File is null || form.File.Length == 0) return ApiResults.Problem(Error.Validation("A file is required."));
        await using var stream = form.File.OpenReadStream();
        // The "blog" argument is the only difference from the billing upload, which passes
        // "billing".
        var r = await _media.UploadPlatformImageAsync(stream, form.File.FileName, form.File.ContentType, "blog", ct);
        return ApiResults.ToOk(r);
    }
}
