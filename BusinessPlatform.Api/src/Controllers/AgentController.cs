/*
 * Maps each agent route straight onto one IAgentService call, passing along only route ids, query
 * dates and request bodies; no tenant or user id is handed over here. Service results come back
 * either as plain values wrapped in Ok, or as results turned into HTTP responses by ToOk and
 * ToNoContent.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Agent;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Agent-mode recording for Mobile-Money companies: the DSR's daily float top-ups and the collections taken under the agency
/// code.  Tenant-scoped and <see cref="RequiresFeatureAttribute"/>-gated by the <c>agent_services</c> flag. The *money recording*
/// is not itself permission-gated — only the settings are.
/// </summary>
[ApiController]
[Route("api/agent")]
[RequiresFeature("agent_services")]
public sealed class AgentController : TenantControllerBase
{
    private readonly IAgentService _agent;

    public AgentController(IAgentService agent) => _agent = agent;

    /// <summary>
    /// The from and to dates go to the service unchecked; this action neither orders nor limits the
    /// range.
    /// </summary>
    [HttpGet("transactions")]
    public async Task<IActionResult> List([FromQuery] DateOnly from, [FromQuery] DateOnly to, CancellationToken ct = default)
        => Ok(await _agent.ListAsync(from, to, ct));

    [HttpGet("transactions/{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct = default)
    {
        var t = await _agent.GetAsync(id, ct);
        // A null from the service becomes 404, so an unknown id has no body.
        return t is null ? NotFound() : Ok(t);
    }

    [HttpGet("summary")]
    public async Task<IActionResult> Summary([FromQuery] DateOnly from, [FromQuery] DateOnly to, CancellationToken ct = default)
        => Ok(await _agent.SummaryAsync(from, to, ct));

    /// <summary>
    /// Cash collections come in here, while DSR float top-ups use the separate dsr route with their
    /// own input shape.
    /// </summary>
    [HttpPost("transactions")]
    public async Task<IActionResult> Create([FromBody] CreateAgentTxn input, CancellationToken ct)
        => (await _agent.CreateAsync(input, ct)).ToOk();

    [HttpPost("dsr")]
    public async Task<IActionResult> CreateDsr([FromBody] CreateDsrFloatTxn input, CancellationToken ct)
        => (await _agent.CreateFloatAsync(input, ct)).ToOk();

    /// <summary>
    /// A correction takes the same input shape as a new transaction, plus the id of the one it
    /// corrects.
    /// </summary>
    [HttpPost("transactions/{id:guid}/correct")]
    public async Task<IActionResult> Correct(Guid id, [FromBody] CreateAgentTxn input, CancellationToken ct)
        => (await _agent.CorrectAsync(id, input, ct)).ToOk();

    /// <summary>
    /// On success this answers 204 with no body, unlike the other writes, which return the
    /// service's value.
    /// </summary>
    [HttpPost("transactions/{id:guid}/cancel")]
    public async Task<IActionResult> Cancel(Guid id, CancellationToken ct)
        => (await _agent.CancelAsync(id, ct)).ToNoContent();

    [HttpGet("settings")]
    public async Task<IActionResult> GetSettings(CancellationToken ct = default)
        => Ok(await _agent.GetSettingsAsync(ct));

    /// <summary>
    /// Writing settings adds the Agent.Settings permission on top of the feature gate, while
    /// reading them needs only the gate.
    /// </summary>
    [HttpPut("settings")]
    [Security.AlsoRequires("Agent.Settings")]
    public async Task<IActionResult> SaveSettings([FromBody] SaveAgentSettings input, CancellationToken ct)
        => (await _agent.SaveSettingsAsync(input, ct)).ToOk();
}
