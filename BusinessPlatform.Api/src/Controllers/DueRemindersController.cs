/*
 * Serves the due-reminder rule over HTTP under api/notifications/due-reminder, with the controller
 * marked RequiresFeature("sms"). Each action passes straight to IDueReminderService and keeps no
 * state of its own.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Notifications;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Route("api/notifications/due-reminder")]
[RequiresFeature("sms")]
public sealed class DueRemindersController : TenantControllerBase
{
    private readonly IDueReminderService _reminders;
    public DueRemindersController(IDueReminderService reminders) => _reminders = reminders;

    /// <summary>
    /// Get wraps the service's answer in a plain Ok, while Save and Preview go through
    /// ApiResults.ToOk.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Get(CancellationToken ct) => Ok(await _reminders.GetAsync(ct));

    /// <summary>
    /// Save takes the same SaveDueReminderRule body as Preview.
    /// </summary>
    [HttpPut]
    public async Task<IActionResult> Save([FromBody] SaveDueReminderRule input, CancellationToken ct)
        => ApiResults.ToOk(await _reminders.SaveAsync(input, ct));

    /// <summary>Who and what the *shown* draft would message — nothing saved or sent.</summary>
    [HttpPost("preview")]
    public async Task<IActionResult> Preview([FromBody] SaveDueReminderRule draft, CancellationToken ct)
        => ApiResults.ToOk(await _reminders.PreviewAsync(draft, ct));
}
