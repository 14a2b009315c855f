/*
 * Exposes desktop licensing over HTTP through three controllers, all backed by
 * IDesktopLicenseService. The anonymous, rate-limited controller takes activation, trial, refresh
 * and deactivation requests straight from the desktop app. The subscription controller runs the
 * same activation but hands the service the signed-in user's id. The admin controller lists,
 * issues, edits, revokes and reinstates licences, and reads, saves or emails lifetime agreements
 * through ILifetimeAgreementService. None of them keeps state beyond its injected services or
 * checks inputs itself, so each service call gets the request values as they arrive.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Domain.Desktop;
using Aegis.Security.AspNetCore;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The public desktop licence surface — unauthenticated and rate-limited. Activation, trial
/// and refresh decisions are returned as HTTP 200 with the outcome in the body.
/// </summary>
[ApiController, AllowAnonymous, Route("api/desktop/licenses"), EnableRateLimiting("public-lookup")]
public sealed class DesktopLicensesController : ControllerBase
{
    /// <summary>
    /// The service makes every decision; these actions only forward the body and shape the HTTP
    /// answer.
    /// </summary>
    private readonly IDesktopLicenseService _licenses;
    public DesktopLicensesController(IDesktopLicenseService licenses) => _licenses = licenses;

    [HttpPost("activate")]
    public async Task<IActionResult> Activate([FromBody] DesktopActivateRequest input, CancellationToken ct) =>
        Ok(await _licenses.ActivateAsync(input, ct));   // HTTP 200 even for a negative decision

    [HttpPost("trial")]
    public async Task<IActionResult> Trial([FromBody] DesktopActivateRequest input, CancellationToken ct) =>
        Ok(await _licenses.StartTrialAsync(input, ct));   // HTTP 200 even when not eligible

    /// <summary>
    /// Refresh also wraps its result in Ok, like Activate and Trial, so its outcome travels in the
    /// body rather than the status code.
    /// </summary>
    [HttpPost("refresh")]
    public async Task<IActionResult> Refresh([FromBody] DesktopRefreshRequest input, CancellationToken ct) =>
        Ok(await _licenses.RefreshAsync(input, ct));

    /// <summary>
    /// Releases this device's activation so the key is free for another workstation.
    /// </summary>
    [HttpPost("deactivate")]
    public async Task<IActionResult> Deactivate([FromBody] DesktopDeactivateRequest input, CancellationToken ct) =>
        ApiResults.ToNoContent(await _licenses.DeactivateAsync(input, ct));
}

/// <summary>The signed-in account's subscription licence surface. Same activation as the
/// Desktop app, pinned to the signed-in account.</summary>
[ApiController, Authorize, Route("api/desktop/licenses/subscription"), EnableRateLimiting("public-lookup")]
public sealed class DesktopSubscriptionLicenseController : ControllerBase
{
    private readonly IDesktopLicenseService _licenses;
    private readonly BusinessPlatform.Domain.Common.ICurrentUser _user;
    public DesktopSubscriptionLicenseController(IDesktopLicenseService licenses, BusinessPlatform.Domain.Common.ICurrentUser user)
    { _licenses = licenses; _user = user; }

    /// <summary>
    /// The user id passed to the service comes from ICurrentUser, not from the request body, which
    /// is what ties the activation to the caller's account.
    /// </summary>
    [HttpPost("activate"), AnyMember("activates a licence for the caller's own account")]
    public async Task<IActionResult> Activate([FromBody] DesktopActivateRequest input, CancellationToken ct) =>
        Ok(await _licenses.ActivateForAccountAsync(_user.UserId, input, ct));   // HTTP 200 even for a negative decision
}

/// <summary>Admin surface: issue, update, deactivate-device, revoke, reinstate, list, sync
/// overview and the lifetime agreement.</summary>
[ApiController, Authorize, Route("api/admin/billing/desktop-licenses")]
public sealed class DesktopLicensesAdminController : ControllerBase
{
    private readonly IDesktopLicenseService _licenses;
    private readonly ILifetimeAgreementService _agreements;
    public DesktopLicensesAdminController(IDesktopLicenseService licenses, ILifetimeAgreementService agreements)
    { _licenses = licenses; _agreements = agreements; }

    // GET /api/admin/billing/desktop-licenses/agreement-settings
    [HttpGet("agreement-settings")]
    public async Task<IActionResult> AgreementSettings(CancellationToken ct)
    {
        // Settings are returned with a plain Ok, while the write and the per-licence read below go
        // through ApiResults helpers.
        var s = await _agreements.GetSettingsAsync(ct);
        return Ok(s);
    }

    // PUT /api/admin/billing/desktop-licenses/agreement-settings
    [HttpPut("agreement-settings")]
    public async Task<IActionResult> SaveAgreementSettings([FromBody] LifetimeAgreementSettingsDto input, CancellationToken ct)
    {
        // The save result goes to ApiResults.ToOk instead of Ok, leaving it to that helper to turn
        // the service result into a response.
        var result = await _agreements.SaveSettingsAsync(input, ct);
        return ApiResults.ToOk(result);
    }

    // GET /api/admin/billing/desktop-licenses/{id}/agreement
    [HttpGet("{id:guid}/agreement")]
    public async Task<IActionResult> Agreement(Guid id, CancellationToken ct)
    {
        var result = await _agreements.GetAsync(id, ct);
        return ApiResults.ToOk(result);
    }

    // POST /api/admin/billing/desktop-licenses/{id}/agreement/email
    [HttpPost("{id:guid}/agreement/email")]
    [RequestSizeLimit(6291456)]   // 6 MB
    public async Task<IActionResult> EmailAgreement(Guid id, [FromBody] EmailLifetimeAgreementInput input, CancellationToken ct)
    {
        // The licence id comes from the route and the email details from the body; ToNoContent
        // builds the response from the service result.
        var result = await _agreements.EmailAsync(id, input, ct);
        return ApiResults.ToNoContent(result);
    }

    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] string? search = null,
        [FromQuery] DesktopLicenseKind? kind = null, [FromQuery] string? product = null, CancellationToken ct = default)
    {
        // Paging defaults to page 1 with 25 rows and is forwarded without clamping. Kind and
        // product are optional filters passed after the token, and a null value leaves that filter
        // to the service.
        var result = await _licenses.ListAsync(new Application.Common.PageRequest(page, pageSize, search), ct, kind, product);
        return Ok(result);
    }

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await _licenses.GetAsync(id, ct));

    [HttpGet("sync")]
    public async Task<IActionResult> Sync(
        [FromQuery] string? search = null, [FromQuery] string? filter = null, [FromQuery] string? sort = null,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, [FromQuery] int quietDays = 3,
        CancellationToken ct = default)
    {
        // All six query values go into one DesktopSyncQuery unchanged, including quietDays, which
        // defaults to 3.
        var result = await _licenses.SyncOverviewAsync(new DesktopSyncQuery(search, filter, sort, page, pageSize, quietDays), ct);
        return Ok(result);
    }

    [HttpPost]
    public async Task<IActionResult> Issue([FromBody] IssueDesktopLicenseInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _licenses.IssueAsync(input, ct));

    // Edits the existing licence with the body's inputs.
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateDesktopLicenseInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _licenses.UpdateAsync(id, input, ct));

    /// <summary>
    /// Both ids come from the route. The guid constraints keep a non-guid segment from matching
    /// this action.
    /// </summary>
    [HttpPost("{id:guid}/activations/{activationId:guid}/deactivate")]
    public async Task<IActionResult> DeactivateDevice(Guid id, Guid activationId, CancellationToken ct) =>
        ApiResults.ToOk(await _licenses.DeactivateDeviceAsync(id, activationId, ct));

    [HttpPost("{id:guid}/revoke")]
    public async Task<IActionResult> Revoke(Guid id, [FromBody] RevokeDesktopLicenseInput input, CancellationToken ct) =>
        ApiResults.ToOk(await _licenses.RevokeAsync(id, input.Reason, ct));

    /// <summary>
    /// Reinstate takes no body, so the route id alone picks the licence.
    /// </summary>
    [HttpPost("{id:guid}/reinstate")]
    public async Task<IActionResult> Reinstate(Guid id, CancellationToken ct) =>
        ApiResults.ToOk(await _licenses.ReinstateAsync(id, ct));
}
