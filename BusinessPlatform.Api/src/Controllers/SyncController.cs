/*
 * Serves a member's phone replica: a permission-redacted pull of changes, a cursor with the
 * current change token, a device queue report, and a long-poll on the shop's change version. Pull
 * and cursor share the sync service's change token, which Pull also uses as its HTTP ETag so an
 * unchanged replica gets 304. The business for device status and the long-poll comes from the
 * tenant context, never from the request.
 */
using Aegis.Security.Core.Abstractions;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Application.Sync;
using BusinessPlatform.Domain.Common;
using ITenantContext = BusinessPlatform.Domain.Common.ITenantContext;
using BusinessPlatform.Infrastructure.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Net.Http.Headers;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The caller's own replica for the phone. <see cref="SyncRedaction"/> removes what the caller's
/// permissions withhold.
/// </summary>
[ApiController]
[Route("api/sync")]
public sealed class SyncController : TenantControllerBase
{
    private readonly ISyncService _sync;
    private readonly ICurrentUser _user;
    private readonly IPermissionEvaluator _permissions;

    public SyncController(ISyncService sync, ICurrentUser user, IPermissionEvaluator permissions)
    {
        _sync = sync;
        _user = user;
        _permissions = permissions;
    }

    [HttpGet("pull")]
    [AnyMember("the phone replica; SyncRedaction removes what the caller's permissions withhold")]
    public async Task<IActionResult> Pull(
        [FromQuery] DateTimeOffset? since = null,
        [FromQuery] int windowDays = 90,
        [FromQuery] int limit = 500,
        CancellationToken ct = default)
    {
        // While the change token is unchanged this answers before reading a single row.
        var currentToken = await _sync.ChangeTokenAsync(ct);
        // The token is wrapped in quotes, the strong ETag form, before matching, so token abc
        // matches an If-None-Match value of "abc".
        if (Request.Headers.TryGetValue(HeaderNames.IfNoneMatch, out var requested) &&
            requested.Contains("\"" + currentToken + "\""))
        {
            // The 304 repeats the validator so the client keeps holding the same token.
            Response.Headers.ETag = "\"" + currentToken + "\"";
            return StatusCode(StatusCodes.Status304NotModified);
        }

        // The pull runs first, then the caller's effective permissions are read, and redaction is
        // applied to the whole delta before anything is returned.
        var delta = SyncRedaction.Apply(
            await _sync.PullAsync(new SyncPullRequest(since, windowDays, limit), ct),
            await _permissions.GetEffectiveStringsAsync(_user.UserId, ct));

        // Only a complete pull carries a validator; a page boundary is never the completion mark.
        if (!delta.HasMore)
        {
            // This uses the delta's own token rather than the one read before the pull, since data
            // may have changed in between.
            Response.Headers.ETag = "\"" + delta.ChangeToken + "\"";
        }

        return base.Ok(delta);
    }

    /// <summary>
    /// Reads only the token and server clock, no rows.
    /// </summary>
    [HttpGet("cursor")]
    [AnyMember("the phone replica; SyncRedaction removes what the caller's permissions withhold")]
    public async Task<IActionResult> Cursor(CancellationToken ct)
        => base.Ok(new { changeToken = await _sync.ChangeTokenAsync(ct), serverTime = DateTimeOffset.UtcNow });

    /// <summary>A member's phone reporting its own offline queue; read back only by that member.</summary>
    [HttpPost("device-status")]
    [AnyMember("a member's own phone reporting its own queue; read back only by the owner")]
    public async Task<IActionResult> DeviceStatus(
        [FromBody] DeviceStatusInput input,
        [FromServices] DesktopSyncReceiverService receiver,
        [FromServices] ITenantContext tenant,
        CancellationToken ct)
        => (await receiver.ReportDeviceAsync(_user.UserId, tenant.BusinessId, input, ct)).ToNoContent();

    /// <summary>One capped long-poll. It stops waiting when the caller disconnects.</summary>
    [HttpGet("wait")]
    [AnyMember("a change nudge for the caller's own shop; carries no data")]
    public async Task<IActionResult> Wait(
        [FromQuery] long v,
        [FromServices] ChangeSignals signals,
        [FromServices] ITenantContext tenant,
        CancellationToken ct)
    {
        try
        {
            // Waits at most 25 seconds for the business's version to move past v, ending early if
            // the request is aborted.
            var current = await signals.WaitAsync(tenant.BusinessId, v, TimeSpan.FromSeconds(25), ct);
            return base.Ok(new { v = current });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter swallows only the caller's own disconnect; any other cancellation still
            // propagates.
            return new EmptyResult();
        }
    }
}
