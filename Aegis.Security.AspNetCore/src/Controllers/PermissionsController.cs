/*
 * Exposes list, create, update and delete for permissions under the "permissions" route. Each
 * action carries an AegisPermission attribute naming its own permission, sends a query or command
 * through MediatR, and returns the handler's result as 200 OK, or 204 No Content for delete.
 */
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Application.Permissions;
using Aegis.Security.AspNetCore.Authorization;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace Aegis.Security.AspNetCore.Controllers;

[ApiController]
[Route("permissions")]
public sealed class PermissionsController : ControllerBase
{
    private readonly IMediator _mediator;
    public PermissionsController(IMediator mediator) => _mediator = mediator;

    [HttpGet]
    [AegisPermission("Aegis.Permission.List", "any")]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var result = await _mediator.Send(new ListPermissionsQuery(), ct);
        return Ok(result);
    }

    [HttpPost]
    [AegisPermission("Aegis.Permission.Create", "any")]
    public async Task<IActionResult> Create([FromBody] CreatePermissionCommand cmd, CancellationToken ct)
    {
        var result = await _mediator.Send(cmd, ct);
        return Ok(result);
    }

    /// <summary>
    /// The guid constraint means a non-guid id never matches this action.
    /// </summary>
    [HttpPut("{id:guid}")]
    [AegisPermission("Aegis.Permission.Update", "any")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdatePermissionBody body, CancellationToken ct)
    {
        // The id comes from the route, so the body record holds only the editable fields, each
        // nullable and forwarded as is.
        var result = await _mediator.Send(
            new UpdatePermissionCommand(id, body.DisplayName, body.Description, body.ModuleId), ct);
        return Ok(result);
    }

    [HttpDelete("{id:guid}")]
    [AegisPermission("Aegis.Permission.Delete", "any")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        // Any result from the handler is discarded; the caller only gets 204.
        await _mediator.Send(new DeletePermissionCommand(id), ct);
        return NoContent();
    }

    public sealed record UpdatePermissionBody(string? DisplayName, string? Description, Guid? ModuleId);
}
