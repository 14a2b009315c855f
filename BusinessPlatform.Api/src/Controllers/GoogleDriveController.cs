/*
 * Maps HTTP routes for linking a shop to Google Drive, taking backups, listing and restoring
 * copies, and disconnecting. Each action passes the signed-in user's id, and usually the route's
 * shop id, to GoogleDriveBackupService and turns its result into a response through ApiResults.
 * The controller shapes the response itself in two places: the consent URL and a too-early backup.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.GoogleDrive;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using BusinessPlatform.Api.Security;

namespace BusinessPlatform.Api.Controllers;

// The connect/backup/restore endpoints. The shop comes from the route, and
// GoogleDriveBackupService checks the signed-in user owns it before anything runs.

[ApiController]
[Authorize]
[Route("api/google-drive")]
[AnyMember("owner-only: every action checks that the caller owns the shop, in GoogleDriveBackupService")]
public sealed class GoogleDriveController : ControllerBase
{
    private readonly GoogleDriveBackupService _drive;
    private readonly ICurrentUser _user;

    public GoogleDriveController(GoogleDriveBackupService drive, ICurrentUser user)
    {
        _drive = drive;
        _user = user;
    }

    // ─── Connection ──────────────────────────────────────────────

    [HttpGet("{businessId:guid}/status")]
    public async Task<IActionResult> Status(Guid businessId, CancellationToken ct) =>
        ApiResults.ToOk(await _drive.StatusAsync(_user.UserId, businessId, ct));

    // The Google consent page URL.
    [HttpGet("{businessId:guid}/authorize-url")]
    public async Task<IActionResult> AuthorizeUrl(Guid businessId, CancellationToken ct)
    {
        var result = await _drive.AuthorizeUrlAsync(_user.UserId, businessId, ct);
        // A successful result is wrapped as an object with a single url property, and a failure
        // goes through ApiResults.Problem.
        return result.IsSuccess ? Ok(new { url = result.Value! }) : ApiResults.Problem(result.Error);
    }

    // The code that came back from Google.
    [HttpPost("connect")]
    public async Task<IActionResult> Connect([FromBody] ConnectGoogleDrive input, CancellationToken ct) =>
        ApiResults.ToOk(await _drive.ConnectAsync(_user.UserId, input.Code, input.State, ct));

    // ─── Backups in Drive ────────────────────────────────────────

    [HttpPost("{businessId:guid}/backup-now")]
    public async Task<IActionResult> BackupNow(Guid businessId, CancellationToken ct)
    {
        var result = await _drive.BackupNowAsync(_user.UserId, businessId, ct);
        // A backup asked for too soon gets a clear "slow down" answer,
        // not the generic 400 the validation error otherwise reads as.
        if (!result.IsSuccess &&
            result.Error.Data?.GetValueOrDefault("code") as string == "too_soon")
        {
            // Retry-After is sent in whole seconds because the int cast drops any fraction, so a
            // cooldown of 90.5 seconds would be sent as "90".
            Response.Headers.RetryAfter =
                ((int)GoogleDriveBackupService.BackupNowCooldown.TotalSeconds).ToString();
            return Problem(result.Error.Message, statusCode: StatusCodes.Status429TooManyRequests);
        }
        // Success and every other failure, including errors with no Data, take the normal
        // ApiResults mapping.
        return ApiResults.ToOk(result);
    }

    [HttpGet("{businessId:guid}/copies")]
    public async Task<IActionResult> Copies(Guid businessId, CancellationToken ct) =>
        ApiResults.ToOk(await _drive.ListAsync(_user.UserId, businessId, ct));

    /// <summary>
    /// The typed-back name and the details flag are passed on unchanged, so the service decides
    /// whether the name matches.
    /// </summary>
    [HttpPost("{businessId:guid}/restore")]
    public async Task<IActionResult> Restore(Guid businessId, [FromBody] RestoreFromDrive input,
        CancellationToken ct) =>
        ApiResults.ToOk(await _drive.RestoreAsync(_user.UserId, businessId, input.FileId,
            input.ConfirmName, input.RestoreBusinessDetails, ct));

    /// <summary>
    /// A successful disconnect answers with no body, unlike the other actions.
    /// </summary>
    [HttpDelete("{businessId:guid}")]
    public async Task<IActionResult> Disconnect(Guid businessId, CancellationToken ct) =>
        ApiResults.ToNoContent(await _drive.DisconnectAsync(_user.UserId, businessId, ct));
}

/// <summary>
/// The connect route carries no shop id, so only the user id, Code and State reach the service.
/// </summary>
public sealed record ConnectGoogleDrive(string Code, string State);

// ConfirmName is the copy's name, typed back. RestoreBusinessDetails defaults on.
public sealed record RestoreFromDrive(
    string FileId, string ConfirmName, bool RestoreBusinessDetails = true);
