/*
 * Maps HTTP requests under the modules route onto MediatR module queries and commands, with each
 * action gated by an AegisPermission attribute naming a module permission. List, Create and Update
 * return 200 with whatever the handler returns, while Delete ignores the result and answers 204.
 */
using Aegis.Security.Application.Modules;
using Aegis.Security.AspNetCore.Authorization;
using MediatR;
using Microsoft.AspNetCore.Mvc;


namespace Aegis.Security.AspNetCore.Controllers;


[ApiController]
[Route("modules")]
public sealed class ModulesController : ControllerBase
{
    private readonly IMediator _mediator;
    public ModulesController(IMediator mediator) { _mediator = mediator; }

    [HttpGet]
    [AegisPermission("Aegis.Module.List", "any")]
    public async Task<IActionResult> List(CancellationToken ct)
        => Ok(await _mediator.Send(new ListModulesQuery(), ct));

    [HttpPost]
    [AegisPermission("Aegis.Module.Create", "any")]
    public async Task<IActionResult> Create([FromBody] CreateModuleCommand cmd, CancellationToken ct)
        => Ok(await _mediator.Send(cmd, ct));

    /// <summary>
    /// The route id is joined with the body's four fields into UpdateModuleCommand. A non-GUID id
    /// matches no route and gives a 404.
    /// </summary>
    [HttpPut("{id:guid}")]
    [AegisPermission("Aegis.Module.Update", "any")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateModuleBody body, CancellationToken ct)
        => Ok(await _mediator.Send(new UpdateModuleCommand(id, body.DisplayName, body.Description, body.Icon, body.Order), ct));

    [HttpDelete("{id:guid}")]
    [AegisPermission("Aegis.Module.Delete", "any")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        await _mediator.Send(new DeleteModuleCommand(id), ct);
        return NoContent();
    }

    /// <summary>
    /// Only DisplayName is declared without a nullable marker, while Description, Icon and Order
    /// may be null and are forwarded as they arrive.
    /// </summary>
    public sealed record UpdateModuleBody(string DisplayName, string? Description, string? Icon, int? Order);
}
