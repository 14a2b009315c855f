using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Marketing;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Api.Controllers;

/// <summary>The anonymous getter the public frontends (marketing + storefront) read the GTM
/// container id from — rate-limited so it can't be hammered. Built from the effective settings,
/// so the admin-pasted id (or the legacy env fallback) flows to the public SPAs at boot.</summary>
[ApiController]
[AllowAnonymous]
[Route("api/public/tracking-config")]
[EnableRateLimiting("public-read")]
public sealed class PublicTrackingConfigController : ControllerBase
{
    private readonly ITrackingSettings _settings;
    public PublicTrackingConfigController(ITrackingSettings settings) => _settings = settings;

    /// <summary>
    /// The id is read from the effective settings on every request, so a newly saved admin id is
    /// served at once. Only the GTM id leaves this endpoint; the stored credentials never appear in
    /// the response.
    /// </summary>
    [HttpGet]
    public IActionResult Get() => Ok(new PublicTrackingConfig(_settings.Effective.GtmId));
}

/// <summary>The platform owner's tracking administration: the GTM container id the public sites
/// are built with, and the Google/Meta (server-side CAPI) credentials Admin UI edits.
/// Everything carrying the access tokens is strictly platform-admin owned.</summary>
[ApiController]
[Authorize]
[Route("api/admin/platform/tracking")]
public sealed class TrackingAdminController : ControllerBase
{
    private readonly ITrackingAdminService _tracking;
    /// <summary>
    /// Campaign and acquisition reports turn the touch query into a first-touch flag with touch !=
    /// "last". Any value except exactly "last", including a misspelling or an empty string,
    /// therefore gets first-touch attribution.
    /// </summary>
    private readonly IAdCampaignService _campaigns;
    public TrackingAdminController(ITrackingAdminService tracking, IAdCampaignService campaigns)
    {
        _tracking = tracking; _campaigns = campaigns;
    }

    // ── campaign-level ad attribution (first/last touch + Meta spend) ───────────

    // GET /api/admin/platform/tracking/campaigns?days=30&touch=first|last
    [HttpGet("campaigns")]
    public async Task<IActionResult> Campaigns([FromQuery] int days = 30, [FromQuery] string touch = "first", CancellationToken ct = default)
        => Ok(await _campaigns.ReportAsync(days, touch != "last", ct));

    // POST /api/admin/platform/tracking/campaigns/sync-meta?days=30  (pull Meta Insights)
    [HttpPost("campaigns/sync-meta")]
    public async Task<IActionResult> SyncMeta([FromQuery] int days = 30, CancellationToken ct = default)
        => ApiResults.ToOk(await _campaigns.SyncMetaAsync(days, ct));

    // POST /api/admin/platform/tracking/campaigns/spend  (manual spend entry)
    [HttpPost("campaigns/spend")]
    public async Task<IActionResult> SaveSpend([FromBody] SaveCampaignSpendInput input, CancellationToken ct)
        => ApiResults.ToOk(await _campaigns.SaveSpendAsync(input, ct));

    /// <summary>
    /// This returns the stored settings, including the access tokens. Only the admin route may
    /// serve it, never the public getter above.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct)
        => Ok(await _tracking.GetSettingsAsync(ct));

    /// <summary>
    /// This replaces the whole settings object. The public getter reads the effective GTM id on
    /// each call, so a changed id reaches the public sites on their next boot.
    /// </summary>
    [HttpPut]
    public async Task<IActionResult> Save([FromBody] SaveTrackingSettingsInput input, CancellationToken ct)
        => ApiResults.ToOk(await _tracking.SaveSettingsAsync(input, ct));

    // GET /api/admin/platform/tracking/report?days=30
    [HttpGet("report")]
    public async Task<IActionResult> Report([FromQuery] int days = 30, CancellationToken ct = default)
        => Ok(await _tracking.ReportAsync(days, ct));

    // GET /api/admin/platform/tracking/acquisition?days=90&touch=first|last  (tenants by where they signed up from)
    [HttpGet("acquisition")]
    public async Task<IActionResult> Acquisition([FromQuery] int days = 90, [FromQuery] string touch = "first", CancellationToken ct = default)
        => Ok(await _tracking.AcquisitionAsync(days, touch != "last", ct));

    // POST /api/admin/platform/tracking/send-missed  (revive never-delivered events)
    [HttpPost("send-missed")]
    public async Task<IActionResult> SendMissed(CancellationToken ct) => Ok(await _tracking.SendMissedAsync(ct));

    // POST /api/admin/platform/tracking/events/{id}/retry  (re-POST one failed event)
    [HttpPost("events/{id:guid}/retry")]
    public async Task<IActionResult> Retry(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await _tracking.RetryAsync(id, ct));
}
