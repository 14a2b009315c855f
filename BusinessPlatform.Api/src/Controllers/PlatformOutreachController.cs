/*
 * Staff-only outreach console covering templates, segments, automation switches, recipient lookup,
 * previews, sends, the welcome queue and a send log, backed by IPlatformOutreachService. Templates
 * come from the static OutreachCatalog and not from the service. The lifecycle-enabled flag is
 * read from configuration on each request and folded into the automation DTO next to the stored
 * switches. Send is the only action that records who acted, passing the current user's id to the
 * service.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Authorize]
[Route("api/admin/platform/outreach")]
public sealed class PlatformOutreachController : ControllerBase
{
    private readonly IPlatformOutreachService _outreach;
    /// <summary>
    /// Read only by Send.
    /// </summary>
    private readonly ICurrentUser _user;

    public PlatformOutreachController(IPlatformOutreachService outreach, ICurrentUser user)
    {
        _outreach = outreach;
        _user = user;
    }

    [HttpGet]
    public async Task<IActionResult> Index(CancellationToken ct)
    {
        // Segments and stats are awaited one after the other and then returned together with the
        // catalog templates as a single anonymous object.
        var segments = await _outreach.GetSegmentsAsync(ct);
        var stats = await _outreach.GetStatsAsync(ct);
        return Ok(new { templates = OutreachCatalog.Templates, segments, stats });
    }

    [HttpGet("automation")]
    public async Task<IActionResult> Automation([FromServices] Microsoft.Extensions.Configuration.IConfiguration config, CancellationToken ct)
    {
        var (switches, usage) = await _outreach.GetAutomationAsync(ct);
        // Whether the LIFECYCLE runner is on is a deployment setting, not a staff one:
        // it decides whether anything ever runs. Shown read-only so the screen explains
        // why an enabled follow-up has not gone out — and why none should be expected.
        var lifecycleEnabled = config.GetValue<bool>("Outreach:Lifecycle:Enabled");
        // GetValue<bool> yields false when the key is absent, so an unconfigured deployment
        // reports the runner as off.
        return Ok(new OutreachAutomationDto(switches, lifecycleEnabled, usage));
    }

    [HttpPut("automation")]
    public async Task<IActionResult> SaveAutomation([FromBody] OutreachAutomationInput input, CancellationToken ct)
    {
        var saved = await _outreach.SaveAutomationAsync(input, ct);
        return Ok(saved);
    }

    [HttpGet("templates")]
    public IActionResult Templates() => Ok(OutreachCatalog.Templates);

    /// <summary>
    /// segment is handed to the service unchecked, and take defaults to 50 recipients.
    /// </summary>
    [HttpGet("recipients")]
    public async Task<IActionResult> Recipients([FromQuery] string segment, [FromQuery] int take = 50, CancellationToken ct = default)
        => Ok(await _outreach.GetRecipientsAsync(segment, take, ct));

    /// <summary>
    /// Preview takes the same SendOutreachInput as Send, so a body can be previewed and then sent
    /// unchanged.
    /// </summary>
    [HttpPost("preview")]
    public async Task<IActionResult> Preview([FromBody] SendOutreachInput input, CancellationToken ct)
        => (await _outreach.PreviewAsync(input, ct)).ToOk();

    [HttpPost("send")]
    public async Task<IActionResult> Send([FromBody] SendOutreachInput input, CancellationToken ct)
    {
        var result = await _outreach.SendAsync(input, _user.UserId, ct);
        return result.ToOk();
    }

    /// <summary>The welcome queue.</summary>
    [HttpGet("welcome")]
    public async Task<IActionResult> Welcome(CancellationToken ct)
        => Ok(await _outreach.WelcomeQueueAsync(ct));

    /// <summary>
    /// All filters are optional and are passed through to the service together with the paging
    /// values.
    /// </summary>
    [HttpGet("log")]
    public async Task<IActionResult> Log([FromQuery] Guid? userId, [FromQuery] string? segment,
        [FromQuery] OutreachStatus? status, [FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        CancellationToken ct = default)
        => Ok(await _outreach.ListAsync(userId, segment, status, new PageRequest(page, pageSize), ct));
}
