/*
 * Exposes HTTP endpoints for managing the signed-in caller's businesses. Each action passes the
 * caller's user id from ICurrentUser, and usually the route id, to an injected service, then turns
 * the result into a response. Listing, creation, profile and purge go to IBusinessService.
 * Data-wipe preview and run go to BusinessDataWipeService. Backup download and restore go to
 * BusinessSnapshotService, but first ask IBusinessService.OwnedBusinessAsync about ownership and
 * answer Forbid when it returns null. Snapshot exceptions become 400 or 409 problem responses,
 * while other exceptions propagate.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The caller's businesses (the spaces their data lives in). Not under <c>/t/{bid}</c> — this is the
/// business-management surface behind the web app's business picker and settings.
/// </summary>
[ApiController]
[Authorize]
[Route("api/businesses")]
public sealed class BusinessesController : ControllerBase
{
    private readonly IBusinessService _businesses;
    private readonly ICurrentUser _user;
    private readonly BusinessDataWipeService _wipe;
    private readonly BusinessSnapshotService _snapshots;
    private readonly ILogger<BusinessesController> _log;

    public BusinessesController(IBusinessService businesses, ICurrentUser user, BusinessDataWipeService wipe, BusinessSnapshotService snapshots, ILogger<BusinessesController> log)
    {
        _businesses = businesses;
        _user = user;
        _wipe = wipe;
        _snapshots = snapshots;
        _log = log;
    }

    /// <summary>
    /// Unlike the other actions, the service's return value is wrapped directly in Ok instead of
    /// going through ToOk.
    /// </summary>
    [HttpGet]
    [AnyMember("lists/creates the caller's own businesses; every per-business action is owner- or member-checked in BusinessService")]
    public async Task<IActionResult> Mine(CancellationToken ct) =>
        Ok(await _businesses.MyBusinessesAsync(_user.UserId, ct));

    [HttpPost]
    [AnyMember("lists/creates the caller's own businesses; every per-business action is owner- or member-checked in BusinessService")]
    public async Task<IActionResult> Create([FromBody] CreateBusiness input, CancellationToken ct) =>
        (await _businesses.CreateAsync(_user.UserId, input, ct)).ToOk();

    [HttpGet("{id:guid}/profile")]
    [AnyMember("lists/creates the caller's own businesses; every per-business action is owner- or member-checked in BusinessService")]
    public async Task<IActionResult> GetProfile(Guid id, CancellationToken ct) =>
        (await _businesses.GetProfileAsync(_user.UserId, id, ct)).ToOk();

    [HttpPut("{id:guid}/profile")]
    [AnyMember("lists/creates the caller's own businesses; every per-business action is owner- or member-checked in BusinessService")]
    public async Task<IActionResult> UpdateProfile(Guid id, [FromBody] UpdateBusinessProfile input, CancellationToken ct) =>
        (await _businesses.UpdateProfileAsync(_user.UserId, id, input, ct)).ToOk();

    /// <summary>
    /// Only the typed confirmation name from the body reaches the service. The business id always
    /// comes from the route.
    /// </summary>
    [HttpPost("{id:guid}/purge")]
    [AnyMember("lists/creates the caller's own businesses; every per-business action is owner- or member-checked in BusinessService")]
    public async Task<IActionResult> Purge(Guid id, [FromBody] PurgeBusinessInput input, CancellationToken ct) =>
        (await _businesses.PurgeAsync(_user.UserId, id, input.ConfirmName, ct)).ToNoContent();

    /// <summary>Previews a data-wipe of the given scope.</summary>
    [HttpGet("{id:guid}/data-wipe/preview")]
    [AnyMember("lists/creates the caller's own businesses; every per-business action is owner- or member-checked in BusinessService")]
    public async Task<IActionResult> PreviewDataWipe(Guid id, [FromQuery] BusinessDataScope scope, CancellationToken ct) =>
        (await _wipe.PreviewAsync(_user.UserId, id, scope, ct)).ToOk();

    /// <summary>
    /// Runs the per-module wipe.
    /// </summary>
    [HttpPost("{id:guid}/data-wipe")]
    [AnyMember("lists/creates the caller's own businesses; every per-business action is owner- or member-checked in BusinessService")]
    public async Task<IActionResult> WipeData(Guid id, [FromBody] WipeBusinessDataInput input, CancellationToken ct) =>
        (await _wipe.WipeAsync(_user.UserId, id, input, ct)).ToOk();

    /// <summary>
    /// Streams the business's backup (<c>.bsnap</c>) to a staging file, then returns it. Written to disk
    /// first so a mid-way database read can't leave a half-written <c>200</c> response.
    /// </summary>
    [HttpGet("{id:guid}/backup")]
    [AnyMember("lists/creates the caller's own businesses; every per-business action is owner- or member-checked in BusinessService")]
    public async Task<IActionResult> DownloadBackup(Guid id, CancellationToken ct)
    {
        // Ownership is checked before any staging file is created, so a forbidden caller leaves
        // nothing on disk.
        var owned = await OwnedAsync(id, ct);
        if (owned is not null) return owned;

        var stagingDir = Path.GetTempPath();
        // The route id plus a fresh Guid, both in "n" format (32 hex digits, no hyphens), keeps
        // concurrent downloads of the same business on separate files. CreateNew throws rather
        // than reusing an existing path.
        var stagingPath = Path.Combine(stagingDir, $"cytanex-{id:n}-{Guid.NewGuid():n}.bsnap");
        // DeleteOnClose removes the staging file when this stream is disposed, whether by the
        // catch blocks below or by the File result once the body has been sent.
        var file = new FileStream(
            stagingPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
            bufferSize: 64 * 1024, FileOptions.DeleteOnClose);

        try
        {
            var header = await _snapshots.ExportAsync(id, file, ownerSql: null, ct);
            // After the export the position sits at the end of the written data, so it must be
            // rewound or the response would send nothing.
            file.Position = 0;

            // Each character that is invalid in a file name on the server's platform becomes an
            // underscore, for example "A/B" becomes "A_B".
            var safeName = new string(header.BusinessName.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
            // The UTC timestamp runs down to the minute and uses hyphens instead of colons, so it
            // is also safe inside a file name.
            var downloadName = $"{safeName}-{DateTimeOffset.UtcNow:yyyy-MM-dd-HHmm}.bsnap";
            _log.LogInformation("Backup of business {BusinessId} ({Name}) downloaded by {UserId}.", id, header.BusinessName, _user.UserId);
            // The stream is handed to the result here and deliberately not disposed, because the
            // response still has to read it.
            return File(file, "application/gzip", downloadName);
        }
        catch (BusinessSnapshotException ex)
        {
            // Disposing here triggers DeleteOnClose, so a rejected export removes its staging file
            // before the 400 is returned.
            await file.DisposeAsync();
            return Problem(ex.Message, statusCode: StatusCodes.Status400BadRequest);
        }
        catch
        {
            // Any other failure also disposes, and so deletes, the staging file, then rethrows
            // unchanged.
            await file.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Restores a <c>.bsnap</c> backup OVER this business — the owner-gated, destructive path. Requires the
    /// owner AND the typed business name.
    /// </summary>
    /// <remarks>
    /// The caller must own THIS business, and the import runs with <c>asOwner: true</c>. The typed name is
    /// what stops a one-click "restore".
    /// </remarks>
    [HttpPost("{id:guid}/backup/restore")]
    [RequestSizeLimit(2_147_483_648L)]
    [AnyMember("lists/creates the caller's own businesses; every per-business action is owner- or member-checked in BusinessService")]
    public async Task<IActionResult> RestoreBackup(Guid id, [FromForm] RestoreBackupForm form, CancellationToken ct)
    {
        // This calls the service directly instead of OwnedAsync, because the owned record's Name
        // is needed for the confirmation check below.
        var owned = await _businesses.OwnedBusinessAsync(_user.UserId, id, ct);
        if (owned is null) return Forbid();

        // A missing or zero-length upload is rejected before any stream is opened.
        if (form.File is null || form.File.Length == 0)
            return Problem("Choose the backup file to restore.", statusCode: StatusCodes.Status400BadRequest);

        // Typed confirmation, case-sensitive — this wipes the business and there is no undo within the app.
        if (!string.Equals(form.ConfirmName?.Trim(), owned.Name, StringComparison.Ordinal))
            return Problem("The typed name does not match — type the exact business name to confirm the restore.",
                statusCode: StatusCodes.Status400BadRequest);

        // The upload stream stays open until the action returns, which covers the whole import and
        // every catch block.
        await using var stream = form.File.OpenReadStream();
        try
        {
            // With the form's default of true, only "business_members" is passed. When false,
            // "businesses" and "business_settings" are added to it.
            var tables = form.RestoreBusinessDetails
                ? ["business_members"]
                : new[] { "business_members", "businesses", "business_settings" };

            // The target is always the route id, not the business recorded in the snapshot. The
            // returned header describes the source backup.
            var header = await _snapshots.ImportAsync(stream,
                targetBusinessId: id,
                callerUserId: _user.UserId,
                ownerSql: null,
                ct: ct,
                asOwner: true,
                tables: tables);

            // The header's name can differ from the target's, since the backup may come from
            // another business.
            _log.LogWarning("Business {BusinessId} ({Name}) RESTORED from a backup taken {TakenAt:u} by {UserId}.",
                id, header.BusinessName, header.ExportedAtUtc, _user.UserId);

            return Ok(new { takenAt = header.ExportedAtUtc, fromBusiness = header.BusinessName });
        }
        catch (BusinessSnapshotTooNewException ex)
        {
            // The missing items are joined with commas so the whole list fits in a single log
            // field.
            _log.LogWarning("Restore of business {BusinessId} refused: this Cytanex lacks {Missing}.", id,
                string.Join(", ", ex.Missing));
            var problem = new ProblemDetails { Status = StatusCodes.Status409Conflict, Detail = ex.Message };
            // The "code" and "missing" extensions let the client tell an update-required refusal
            // apart from other problem responses and show what is lacking.
            problem.Extensions["code"] = "update_required";
            problem.Extensions["missing"] = ex.Missing;
            return new ObjectResult(problem) { StatusCode = StatusCodes.Status409Conflict };
        }
        catch (BusinessSnapshotException ex)
        {
            // Any other snapshot error becomes a 400 carrying the exception's message, and
            // non-snapshot exceptions propagate.
            return Problem(ex.Message, statusCode: StatusCodes.Status400BadRequest);
        }
    }

    /// <summary>
    /// Returns null to mean "continue" and a Forbid result otherwise. The caller returns any
    /// non-null value immediately.
    /// </summary>
    private async Task<IActionResult?> OwnedAsync(Guid id, CancellationToken ct) =>
        await _businesses.OwnedBusinessAsync(_user.UserId, id, ct) is null ? Forbid() : null;
}
