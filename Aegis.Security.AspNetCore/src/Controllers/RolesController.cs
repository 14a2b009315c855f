/*
 * Exposes role management over HTTP under the roles route. Each action is gated by its own Aegis
 * permission attribute and sends a MediatR request. List, get, create and update return the
 * handler's result with 200 OK, while delete and permission assignment return 204 No Content. The
 * controller holds no state beyond the injected mediator.
 */
using Aegis.Security.Application.Roles;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace Aegis.Security.AspNetCore.Controllers;

[ApiController]
[Route("roles")]
public sealed class RolesController : ControllerBase {
	private readonly IMediator _mediator;

	public RolesController(IMediator mediator) {
		_mediator = mediator;
	}

	[HttpGet]
	[Authorization.AegisPermission("Aegis.Role.List")]
	public async Task<IActionResult> List(CancellationToken ct) {
		var r = await _mediator.Send(new ListRolesQuery(), ct);
		return Ok(r);
	}

	[HttpGet("{id:guid}")]
	[Authorization.AegisPermission("Aegis.Role.Read")]
	public async Task<IActionResult> Get(Guid id, CancellationToken ct) {
		var r = await _mediator.Send(new GetRoleQuery(id), ct);
		return Ok(r);
	}

	[HttpPost]
	[Authorization.AegisPermission("Aegis.Role.Create")]
	public async Task<IActionResult> Create([FromBody] CreateRoleCommand cmd, CancellationToken ct) {
		// Unlike Update, the request body is deserialized straight into the command and sent
		// unchanged.
		var r = await _mediator.Send(cmd, ct);
		return Ok(r);
	}

	[HttpPut("{id:guid}")]
	[Authorization.AegisPermission("Aegis.Role.Update")]
	public async Task<IActionResult> Update(Guid id, [FromBody] UpdateRoleBody body, CancellationToken ct) {
		// The id comes from the route and not the body, so UpdateRoleBody has no id field, and the
		// two are merged into one UpdateRoleCommand here.
		var r = await _mediator.Send(new UpdateRoleCommand(id, body.DisplayName, body.Description), ct);
		return Ok(r);
	}

	[HttpDelete("{id:guid}")]
	[Authorization.AegisPermission("Aegis.Role.Delete")]
	public async Task<IActionResult> Delete(Guid id, CancellationToken ct) {
		await _mediator.Send(new DeleteRoleCommand(id), ct);
		return NoContent();
	}

	[HttpPost("{id:guid}/permissions")]
	[Authorization.AegisPermission("Aegis.Role.AssignPermission")]
	public async Task<IActionResult> AssignPermissions(Guid id, [FromBody] AssignPermissionsBody body, CancellationToken ct) {
		await _mediator.Send(new AssignRolePermissionsCommand(id, body.Permissions, body.Replace), ct);
		return NoContent();
	}

	public sealed record UpdateRoleBody(string DisplayName, string Description);
	/// <summary>
	/// Replace is false when the JSON omits it.
	/// </summary>
	public sealed record AssignPermissionsBody(IReadOnlyList<string> Permissions, bool Replace = false);
}
