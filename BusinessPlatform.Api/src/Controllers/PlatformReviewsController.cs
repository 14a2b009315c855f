/*
 * Lets an authenticated caller manage the platform-wide landing-page reviews, passing create,
 * update and delete to the review service and avatar uploads to the media service, which stores
 * them under the "reviews" folder.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Marketing;
using BusinessPlatform.Application.Media;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>The landing page's customer reviews — the platform's, not any tenant's.</summary>
[ApiController, Route("api/admin/platform/reviews"), Authorize]
public sealed class PlatformReviewsController(ICustomerReviewService reviews, IMediaService media) : ControllerBase
{
    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct) => Ok(await reviews.ListAllAsync(ct));

    /// <summary>
    /// Create and Update share UpsertCustomerReviewInput, and Update takes the id from the route.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] UpsertCustomerReviewInput input, CancellationToken ct)
        => (await reviews.CreateAsync(input, ct)).ToOk();

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpsertCustomerReviewInput input, CancellationToken ct)
        => (await reviews.UpdateAsync(id, input, ct)).ToOk();

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
        => (await reviews.DeleteAsync(id, ct)).ToNoContent();

    /// <summary>An uploaded avatar — size-capped, then stored with the platform images in the reviews folder.</summary>
    [HttpPost("image"), RequestSizeLimit(15 * 1024 * 1024)]
    public async Task<IActionResult> UploadImage([FromForm] PlatformUploadForm form, CancellationToken ct)
    {
        // The pattern rejects both a missing file and an empty one with a validation problem
        // before any stream is opened; the request itself is capped at 15 × 1024 × 1024 =
        // 15,728,640 bytes.
        if (form.File is not { Length: > 0 })
        {
            return ApiResults.Problem(Application.Common.Error.Validation("A file is required."));
        }

        // await using disposes the upload stream once the media service has finished with it.
        await using var stream = form.File.OpenReadStream();
        return (await media.UploadPlatformImageAsync(stream, form.File.FileName, form.File.ContentType, folder: "reviews", ct)).ToOk();
    }
}
