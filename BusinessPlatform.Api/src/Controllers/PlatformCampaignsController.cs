/*
 * Exposes the operator's campaign endpoints as thin pass-throughs to IPlatformCampaignService.
 * Each action binds route, query and body values and forwards them to the service with the
 * request's cancellation token. Plain reads are wrapped in Ok. Create, detail, cancel and
 * mark-sent go through the ToOk or ToNoContent extensions on the service's result. The only state
 * held is the two injected services.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Domain.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The operator's campaign rail: audience preview → create → list/detail → recipients →
/// cancel, and the operator WhatsApp-link send.
/// </summary>
[ApiController]
[Authorize]
[Route("api/admin/platform/campaigns")]
public sealed class PlatformCampaignsController : ControllerBase
{
    private readonly IPlatformCampaignService _campaigns;
    private readonly ICurrentUser _user;

    public PlatformCampaignsController(IPlatformCampaignService campaigns, ICurrentUser user)
    {
        _campaigns = campaigns;
        _user = user;
    }

    /// <summary>Templates + campaign settings — everything the wizard needs.</summary>
    [HttpGet("setup")]
    public IActionResult Setup() =>
        Ok(new { templates = _campaigns.GetTemplates(), options = _campaigns.GetSettings() });

    [HttpPost("preview")]
    public async Task<IActionResult> Preview(
        [FromBody] AudiencePreviewInput input, CancellationToken ct) =>
        Ok(await _campaigns.PreviewAsync(input, ct));

    /// <summary>
    /// The filter travels in the body and paging in the query string, so a client can page through
    /// the same audience by changing only page and pageSize. With neither given, the request asks
    /// for page 1 with 25 rows.
    /// </summary>
    [HttpPost("audience")]
    public async Task<IActionResult> Audience(
        [FromBody] AudienceFilter filter, [FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        CancellationToken ct = default) =>
        Ok(await _campaigns.ListAudienceAsync(filter, new PageRequest(page, pageSize), ct));

    /// <summary>
    /// The creator id comes from ICurrentUser, not from client input, so the id handed to
    /// CreateAsync is the signed-in caller's.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create(
        [FromBody] CreateCampaignInput input, CancellationToken ct) =>
        (await _campaigns.CreateAsync(input, _user.UserId, ct)).ToOk();

    /// <summary>
    /// Search and status are optional and are folded into the PageRequest alongside paging. They
    /// stay null when the query string omits them.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] string? status = null,
        CancellationToken ct = default) =>
        Ok(await _campaigns.ListAsync(new PageRequest(page, pageSize, search, status), ct));

    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct) =>
        (await _campaigns.GetAsync(id, ct)).ToOk();

    /// <summary>
    /// The outcome filter is passed to the service separately from the PageRequest, which carries
    /// only paging and search here.
    /// </summary>
    [HttpGet("{id:guid}/recipients")]
    public async Task<IActionResult> Recipients(
        Guid id, [FromQuery] string? outcome = null,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, CancellationToken ct = default) =>
        Ok(await _campaigns.ListRecipientsAsync(id, outcome,
            new PageRequest(page, pageSize, search), ct));

    [HttpPost("{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id, CancellationToken ct) =>
        (await _campaigns.CancelAsync(id, ct)).ToOk();

    /// <summary>The operator's own WhatsApp launcher: the recipients to send to by hand,
    /// optionally only those not yet sent.</summary>
    [HttpGet("{id:guid}/whatsapp")]
    public async Task<IActionResult> WhatsApp(
        Guid id, [FromQuery] bool unsent = false,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, CancellationToken ct = default) =>
        Ok(await _campaigns.ListWhatsAppAsync(id, unsent,
            new PageRequest(page, pageSize, search), ct));

    /// <summary>
    /// Both ids come from the route, so the recipient is addressed within its campaign. The
    /// service's result is shaped by ToNoContent rather than returned as a body.
    /// </summary>
    [HttpPost("{id:guid}/whatsapp/{recipientId:guid}/sent")]
    public async Task<IActionResult> WhatsAppSent(Guid id, Guid recipientId, CancellationToken ct) =>
        (await _campaigns.MarkWhatsAppSentAsync(id, recipientId, ct)).ToNoContent();
}
