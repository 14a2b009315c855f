/*
 * Serves reminders under api/reminders, gated by the reminders feature, by handing each request to
 * IReminderService: list results go straight into Ok, while create and delete outcomes pass
 * through ToOk and ToNoContent.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Notifications;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
[Route("api/reminders")]
[Common.RequiresFeature("reminders")]
public sealed class RemindersController : TenantControllerBase
{
    private readonly IReminderService _reminders;
    public RemindersController(IReminderService reminders) => _reminders = reminders;

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct) => Ok(await _reminders.ListAsync(ct));

    /// <summary>
    /// Only the party id from the route narrows this list, and no paging values are read.
    /// </summary>
    [HttpGet("party/{partyId:guid}")]
    public async Task<IActionResult> ForParty(Guid partyId, CancellationToken ct) => Ok(await _reminders.ListForPartyAsync(partyId, ct));

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] CreateReminder input, CancellationToken ct)
        => (await _reminders.CreateAsync(input, ct)).ToOk();

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
        => (await _reminders.DeleteAsync(id, ct)).ToNoContent();
}
