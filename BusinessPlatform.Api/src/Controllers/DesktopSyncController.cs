using System.Security.Claims;
using Aegis.Security.Core;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Services;
using BusinessPlatform.Storage;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// What the shop desktop calls. Most actions read the licence out of the
/// X-Cytanex-License header and check it through
/// <see cref="DesktopSyncReceiverService"/> before doing anything.
/// </summary>
[ApiController]
[Authorize]
[Route("api/desktop-sync")]
public sealed class DesktopSyncController : ControllerBase
{
    /// <summary>The most the portal will take in for a snapshot or a merge.</summary>
    private const long MaxSnapshotBytes = 1024L * 1024 * 1024;

    /// <summary>The rate-limiter policy for minting invoice links.</summary>
    public const string InvoiceLinksRateLimit = "desktop-invoice-links";

    /// <summary>The rate-limiter policy for table summaries.</summary>
    public const string SummaryRateLimit = "desktop-summary";

    /// <summary>Allowed licence-backed summaries per window, per activation.</summary>
    public const int SummaryPermits = 10;
    /// <summary>
    /// Together with SummaryPermits this allows 10 summaries per activation in any 10 minutes.
    /// </summary>
    public static readonly TimeSpan SummaryWindow = TimeSpan.FromMinutes(10);

    /// <summary>A picture or a PDF is at most 15 MB, and only these kinds travel at all.</summary>
    private const long MaxMediaBytes = 15 * 1024 * 1024;
    /// <summary>
    /// Compared ignoring case, so "Image/PNG" matches. Any parameters such as a charset are removed
    /// before the lookup.
    /// </summary>
    private static readonly HashSet<string> MediaTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        "image/webp", "image/png", "image/jpeg", "image/gif", "application/pdf",
    };

    /// <summary>
    /// Keys the summary limiter on the <em>activation</em> of a verified
    /// licence. With no signing key, or no licence that verifies, it falls
    /// back to the caller address.
    /// </summary>
    public static string SummaryPartition(HttpContext c) =>
        SummaryPartition(c, (c.RequestServices?.GetService(typeof(DesktopLicenseSigner)) as DesktopLicenseSigner)?.Key);

    /// <summary>Overload that takes the signing key directly.</summary>
    public static string SummaryPartition(HttpContext c, System.Security.Cryptography.ECDsa? key)
    {
        // Only a licence that verifies against the signing key earns its own bucket, so each
        // activation gets SummaryPermits calls per SummaryWindow (10 per 10 minutes) however many
        // addresses it comes from. A forged or unsigned header can't pick a bucket and counts
        // against the caller's address.
        if (key is not null && c.Request.Headers["X-Cytanex-License"].ToString() is { Length: > 0 } license
            && BusinessPlatform.Application.Desktop.DesktopLicenseToken.Verify(license, key) is { } claims)
            return $"act:{claims.ActivationId:N}";
        // Requests with no known remote address all share the single "ip:unknown" bucket.
        return "ip:" + (c.Connection.RemoteIpAddress?.ToString() ?? "unknown");
    }

    private readonly DesktopSyncReceiverService _receiver;
    private readonly ICurrentUser _user;
    private readonly IObjectStorage _storage;

    public DesktopSyncController(DesktopSyncReceiverService receiver, ICurrentUser user, IObjectStorage storage)
    {
        _receiver = receiver;
        _user = user;
        _storage = storage;
    }

    /// <summary>
    /// Link this desktop with an online shop, sending its data in the body.
    /// The licence must have cloud sync; <paramref name="replaceExisting"/>
    /// is passed on to the receiver.
    /// </summary>
    [HttpPost("link")]
    [RequestSizeLimit(MaxSnapshotBytes)]
    [AnyMember("licence- and owner-checked in DesktopSyncReceiverService")]
    public async Task<IActionResult> Link(
        [FromQuery] Guid businessId, [FromQuery] bool replaceExisting, CancellationToken ct)
    {
        var license = await _receiver.AuthorizeAsync(Request.Headers["X-Cytanex-License"], ct);
        if (license is null)
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "Cloud sync is not active on this license."));

        return ApiResults.ToNoContent(await _receiver.LinkFromDesktopAsync(_user.UserId, license, businessId, Request.Body, ct, replaceExisting));
    }

    /// <summary>Merges this desktop's data with the shop's.</summary>
    [HttpPost("businesses/{businessId:guid}/merge")]
    [RequestSizeLimit(MaxSnapshotBytes)]
    [AnyMember("licence- and owner-checked in DesktopSyncReceiverService")]
    public async Task<IActionResult> Merge(
        Guid businessId, [FromQuery] Guid mergeId,
        [FromQuery] DesktopMergeMode mode = DesktopMergeMode.CloudWins,
        [FromQuery] bool deviceIsMain = true,
        [FromQuery] bool dryRun = false,
        CancellationToken ct = default)
    {
        var license = await _receiver.AuthorizeAsync(Request.Headers["X-Cytanex-License"], ct);
        if (license is null)
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "Cloud sync is not active on this license."));

        // Query binding accepts any integer for an enum, so a value outside DesktopMergeMode is
        // refused here before the receiver sees it.
        if (!Enum.IsDefined(mode))
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Validation("Unknown merge choice."));

        var result = await _receiver.MergeFromDesktopAsync(
            _user.UserId, license, businessId, mergeId, mode, deviceIsMain, Request.Body, ct,
            Request.ContentLength, dryRun);
        // A merge already running for this shop comes back as 423 with the "merge_busy" code, so
        // the desktop can tell it apart from other failures and try again later.
        if (result.IsFailure
            && result.Error.Data is { } data
            && data.TryGetValue("code", out var merge)
            && merge is "merge_busy")
            return StatusCode(StatusCodes.Status423Locked, new { message = result.Error.Message, code = "merge_busy" });

        // The busy lock keeps two merges off; this keeps one shop from running them back to back.
        if (result.IsFailure
            && result.Error.Data is { } data2
            && data2.TryGetValue("code", out var merge2)
            && merge2 is "merge_too_often")
        {
            // If the receiver gives no retryAfter, the desktop is told to wait 3600 seconds (one
            // hour).
            var secs = data2.TryGetValue("retryAfter", out var wait) ? wait! : 3600;
            // Retry-After carries whole seconds, in the same number the body's code refers to.
            Response.Headers.RetryAfter = secs.ToString();
            return StatusCode(StatusCodes.Status429TooManyRequests, new { message = result.Error.Message, code = "merge_too_often" });
        }

        return ApiResults.ToOk(result);
    }

    /// <summary>Dry-run merge preview (nothing is written).</summary>
    [HttpPost("businesses/{businessId:guid}/merge/preview")]
    [RequestSizeLimit(MaxSnapshotBytes)]
    [AnyMember("licence- and owner-checked in DesktopSyncReceiverService")]
    public Task<IActionResult> MergePreview(Guid businessId, CancellationToken ct)
        => Merge(businessId, Guid.CreateVersion7(), dryRun: true, ct: ct);

    /// <summary>The state of a started merge — read-only.</summary>
    [HttpGet("businesses/{businessId:guid}/merges/{mergeId:guid}")]
    [AnyMember("licence- and owner-checked in DesktopSyncReceiverService")]
    public async Task<IActionResult> MergeStatus(Guid businessId, Guid mergeId, CancellationToken ct)
    {
        // This is the licence-only check; its refusal says the licence is inactive, not that cloud
        // sync is off. Reading a merge's state doesn't need the cloud-sync check that starting one
        // does.
        if (await _receiver.AuthorizeLicenseAsync(Request.Headers["X-Cytanex-License"], ct) is null)
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "This license is not active."));

        return ApiResults.ToOk(await _receiver.MergeStatusAsync(_user.UserId, businessId, mergeId, ct));
    }

    /// <summary>
    /// Records this desktop's state for the shop this licence keeps.
    /// </summary>
    [HttpPost("businesses/{businessId:guid}/heartbeat")]
    [AnyMember("licence-checked in DesktopSyncReceiverService; records only the shop this licence keeps")]
    public async Task<IActionResult> Heartbeat(
        Guid businessId, [FromBody] DesktopHeartbeatInput input, CancellationToken ct)
    {
        // Only the licence is checked here. The receiver takes the licence and records state only
        // for the shop that licence keeps.
        var license = await _receiver.AuthorizeLicenseAsync(Request.Headers["X-Cytanex-License"], ct);
        if (license is null)
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "This license is not active."));

        await _receiver.HeartbeatAsync(license, businessId, input, ct);
        return NoContent();
    }

    /// <summary>
    /// Desktops waiting to be linked, as the shop's owner sees them.
    /// </summary>
    [HttpGet("businesses/{businessId:guid}/waiting")]
    [AnyMember("owner-checked in DesktopSyncReceiverService")]
    public async Task<IActionResult> Waiting(Guid businessId, CancellationToken ct)
        => ApiResults.ToOk(await _receiver.WaitingDevicesAsync(_user.UserId, businessId, ct));

    /// <summary>
    /// A summary of each of the shop's tables, optionally only those named
    /// in <paramref name="tables"/>.
    /// </summary>
    [HttpGet("businesses/{businessId:guid}/summary")]
    [AnyMember("licence- and owner-checked in DesktopSyncReceiverService")]
    [EnableRateLimiting(SummaryRateLimit)]
    public async Task<IActionResult> Summary(Guid businessId, [FromQuery] string? tables, CancellationToken ct)
    {
        if (await _receiver.AuthorizeLicenseAsync(Request.Headers["X-Cytanex-License"], ct) is null)
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "This license is not active."));

        // A blank or missing list means every table. Names are trimmed, blanks dropped, duplicates
        // merged and compared case-sensitively, and at most the first 500 are kept.
        HashSet<string>? names = string.IsNullOrWhiteSpace(tables)
            ? null
            : tables.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Take(500).ToHashSet(StringComparer.Ordinal);
        return ApiResults.ToOk(await _receiver.SummaryForDesktopAsync(_user.UserId, businessId, ct, names));
    }

    /// <summary>
    /// The shop's data as a gzip snapshot for this desktop, with the sync
    /// cursor in a header. It is written to a temporary file first, so the
    /// length is known before the body starts.
    /// </summary>
    [HttpGet("businesses/{businessId:guid}/snapshot")]
    [AnyMember("licence- and owner-checked in DesktopSyncReceiverService")]
    public async Task Snapshot(Guid businessId, CancellationToken ct)
    {
        var license = await _receiver.AuthorizeAsync(Request.Headers["X-Cytanex-License"], ct);
        if (license is null)
        {
            await ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "Cloud sync is not active on this license.")).ExecuteResultAsync(ControllerContext);
            return;
        }

        // The export goes to disk first so its length is known before any header is sent. A
        // failure during the export can still be answered as a problem response.
        var path = System.IO.Path.GetTempFileName();
        try
        {
            await using (var file = System.IO.File.Create(path))
            {
                // The file is closed at the end of this block, before it is reopened for reading,
                // so every byte is flushed first.
                var serve = await _receiver.ExportToDesktopAsync(_user.UserId, license, businessId, file, ct);
                if (serve.IsFailure)
                {
                    await ApiResults.Problem(serve.Error).ExecuteResultAsync(ControllerContext);
                    return;
                }
                // The cursor header has to be set here, while the response hasn't started.
                if (serve.Value is { } flow) Response.Headers["X-Cytanex-Sync-Cursor"] = flow;
            }

            // Length first, then the copy that can still fail — the headers are
            // gone the moment the body has started.
            Response.ContentType = "application/gzip";
            await using var read = System.IO.File.OpenRead(path);
            Response.ContentLength = read.Length;
            await read.CopyToAsync(Response.Body, ct);
        }
        finally
        {
            // This runs on every path, including refusals and cancelled copies, so no temporary
            // file is left behind.
            System.IO.File.Delete(path);
        }
    }

    /// <summary>A gzip copy of the shop's data for a desktop with an active licence.</summary>
    [HttpGet("businesses/{businessId:guid}/copy")]
    [AnyMember("licence- and owner-checked in DesktopSyncReceiverService")]
    public async Task Copy(Guid businessId, CancellationToken ct)
    {
        var license = await _receiver.AuthorizeLicenseAsync(Request.Headers["X-Cytanex-License"], ct);
        if (license is null)
        {
            await ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "This license is not active.")).ExecuteResultAsync(ControllerContext);
            return;
        }

        var path = System.IO.Path.GetTempFileName();
        try
        {
            await using (var file = System.IO.File.Create(path))
            {
                // This path only checks that the licence is active, not that cloud sync is on, and
                // it sends no sync cursor.
                var exported = await _receiver.CopyToDesktopAsync(_user.UserId, businessId, file, ct);
                if (exported.IsFailure)
                {
                    await ApiResults.Problem(exported.Error).ExecuteResultAsync(ControllerContext);
                    return;
                }
            }

            Response.ContentType = "application/gzip";
            await using var read = System.IO.File.OpenRead(path);
            Response.ContentLength = read.Length;
            await read.CopyToAsync(Response.Body, ct);
        }
        finally
        {
            System.IO.File.Delete(path);
        }
    }

    /// <summary>Everything this shop changed that the desktop has not yet pulled.</summary>
    [HttpGet("businesses/{businessId:guid}/changes")]
    [AnyMember("licence- and owner-checked in DesktopSyncReceiverService")]
    public async Task<IActionResult> Changes(
        Guid businessId, [FromQuery] string? cursor, [FromQuery] int limit = 500,
        // The version the summary already reported, so an unchanged shop can be
        // answered before the full licence check.
        [FromQuery] long? ifVersion = null,
        CancellationToken ct = default)
    {
        // If the receiver can tell from the version the summary reported that nothing has changed,
        // this answer goes out before the full cloud-sync check. Any non-null result ends the
        // request here.
        var quiet = await _receiver.NothingNewAsync(
            Request.Headers["X-Cytanex-License"], businessId, cursor, ifVersion, ct);
        if (quiet is not null)
            return Ok(quiet);

        // Once the shortcut gives nothing, the full licence check must pass before any changes are
        // read.
        var license = await _receiver.AuthorizeAsync(Request.Headers["X-Cytanex-License"], ct);
        if (license is null)
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "Cloud sync is not active on this license."));

        return ApiResults.ToOk(await _receiver.ChangesAsync(license, businessId, cursor, limit, ct));
    }

    /// <summary>
    /// Guards the media file routes: a licensed desktop, and a key whose shop
    /// this licence manages. Checking the key is what keeps one licence from
    /// writing into — or deleting — another shop's files.
    /// </summary>
    private async Task<IActionResult?> RefuseMediaAsync(string key, CancellationToken ct)
    {
        // The shop is taken from the key itself, so a key that doesn't parse is refused before any
        // licence lookup.
        if (!DesktopMediaUrls.TryParseKey(key, out var businessId))
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Validation("This file name is not valid."));

        var license = await _receiver.AuthorizeAsync(Request.Headers["X-Cytanex-License"], ct);
        if (license is null)
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "Cloud sync is not active on this license."));

        // This second check stops a valid licence from reaching a key under a shop it doesn't
        // manage. The licence check alone would not.
        return await _receiver.IsManagedByAsync(businessId, license.LicenseId, ct)
            ? null
            : ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "This shop is not linked to this desktop."));
    }

    /// <summary>
    /// The catch-all {**key} keeps slashes, so the whole storage path is the key. RefuseMediaAsync
    /// decides whether it may be written.
    /// </summary>
    [HttpPut("media/{**key}")]
    [RequestSizeLimit(MaxMediaBytes)]
    [AnyMember("licence- and link-checked here")]
    public async Task<IActionResult> PutMedia(string key, CancellationToken ct)
    {
        if (await RefuseMediaAsync(key, ct) is { } refused) return refused;

        // The allow-list is what keeps this from being an upload of anything
        // at all: an HTML or SVG body would otherwise be served back from our
        // own address.
        var type = (Request.ContentType ?? "").Split(';')[0].Trim();
        // A Content-Type that is missing or blank becomes an empty string, which is not on the
        // list and is refused.
        if (!MediaTypes.Contains(type))
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Validation("This kind of file is not synced."));

        // The body is buffered in full so its real size can be checked. A body sent without a
        // Content-Length is only measured here.
        await using var buffer = new MemoryStream();
        await Request.Body.CopyToAsync(buffer, ct);
        // An empty body is refused as well as an oversized one, so nothing zero-length is ever
        // stored.
        if (buffer.Length == 0 || buffer.Length > MaxMediaBytes)
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Validation("This file is empty or too large."));

        // The buffer must be rewound after the copy, or storage would read from its end and get
        // nothing.
        buffer.Position = 0;
        await _storage.PutAsync(key, buffer, type, ct);
        return NoContent();
    }

    [HttpDelete("media/{**key}")]
    [AnyMember("licence- and link-checked here")]
    public async Task<IActionResult> DeleteMedia(string key, CancellationToken ct)
    {
        if (await RefuseMediaAsync(key, ct) is { } refused) return refused;

        // The same key and link check as for uploads guards this delete.
        await _storage.DeleteAsync([key], ct);
        return NoContent();
    }

    // Records a media file's details once its bytes are up.
    [HttpPost("media-assets")]
    [AnyMember("licence- and link-checked in DesktopSyncReceiverService")]
    public async Task<IActionResult> MediaAsset(
        [FromBody] DesktopMediaAssetInput input, CancellationToken ct)
    {
        // This only needs an active cloud-sync licence. The receiver checks the input against the
        // shops the licence manages.
        var license = await _receiver.AuthorizeAsync(Request.Headers["X-Cytanex-License"], ct);
        if (license is null)
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "Cloud sync is not active on this license."));

        return ApiResults.ToNoContent(await _receiver.UpsertMediaAssetAsync(license, input, ct));
    }

    /// <summary>
    /// The invoice links a desktop shows, minted by the portal under their
    /// own rate limit.
    /// </summary>
    [HttpPost("invoice-links")]
    [EnableRateLimiting(InvoiceLinksRateLimit)]
    [AnyMember("licence- and link-checked in DesktopSyncReceiverService")]
    public async Task<IActionResult> InvoiceLinks(
        [FromBody] DesktopInvoiceLinksInput input,
        [FromServices] DesktopInvoiceLinkService links,
        CancellationToken ct)
    {
        // The rate limit runs before this point, so refused licences still use up permits.
        var license = await _receiver.AuthorizeAsync(Request.Headers["X-Cytanex-License"], ct);
        if (license is null)
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "Cloud sync is not active on this license."));

        return ApiResults.ToOk(await links.InvoiceLinksAsync(_user.UserId, license, input, ct));
    }

    [HttpPost("unlink")]
    [AnyMember("licence- and owner-checked in DesktopSyncReceiverService")]
    public async Task<IActionResult> Unlink([FromQuery] Guid businessId, CancellationToken ct)
    {
        // Unlinking needs only an active licence, not cloud sync, so a desktop whose sync has
        // lapsed can still detach.
        var license = await _receiver.AuthorizeLicenseAsync(Request.Headers["X-Cytanex-License"], ct);
        if (license is null)
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "This license is not active."));

        return ApiResults.ToNoContent(await _receiver.UnlinkAsync(_user.UserId, license, businessId, ct));
    }
}
