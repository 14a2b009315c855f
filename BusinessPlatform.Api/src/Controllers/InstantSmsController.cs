/*
 * Exposes the instant SMS rule under api/notifications/instant-sms: read it, replace it with PUT,
 * and list recent entries. The class-level RequiresFeature attribute covers all three actions, and
 * each one forwards directly to IInstantSmsService.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Notifications;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Route("api/notifications/instant-sms")]
[RequiresFeature("sms_instant")]
public sealed class InstantSmsController : TenantControllerBase
{
    private readonly IInstantSmsService _instant;

    public InstantSmsController(IInstantSmsService instant)
    {
        _instant = instant;
    }

    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct) => Ok(await _instant.GetAsync(ct));

    [HttpPut]
    public async Task<IActionResult> Save([FromBody] SaveInstantSmsRule input, CancellationToken ct) =>
        (await _instant.SaveAsync(input, ct)).ToOk();

    /// <summary>
    /// take defaults to 20 and reaches RecentAsync unchanged, with no bounds enforced here.
    /// </summary>
    [HttpGet("recent")]
    public async Task<IActionResult> Recent([FromQuery] int take = 20, CancellationToken ct = default) =>
        Ok(await _instant.RecentAsync(take, ct));
}
