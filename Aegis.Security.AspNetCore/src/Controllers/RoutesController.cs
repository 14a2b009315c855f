/*
 * Exposes route administration under the routes route. Listing and permission or role assignment
 * go through MediatR, while sync calls the route discovery service directly. Each action requires
 * an Aegis permission: sync and frontend registration share one, and both assignment actions share
 * another. Write actions return 204 No Content.
 */
using Aegis.Security.Application.Routes;
using Aegis.Security.AspNetCore.Routing;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace Aegis.Security.AspNetCore.Controllers;

[ApiController]
[Route("routes")]
public sealed class RoutesController : ControllerBase {
	private readonly IMediator _mediator;
	private readonly IRouteDiscoveryService _discovery;

	public RoutesController(IMediator mediator, IRouteDiscoveryService discovery) {
		_mediator = mediator;
		_discovery = discovery;
	}

	[HttpGet]
	[Authorization.AegisPermission("Aegis.Route.List")]
	public async Task<IActionResult> List(CancellationToken ct) {
		var r = await _mediator.Send(new ListRoutesQuery(), ct);
		return Ok(r);
	}

	[HttpPost("sync")]
	[Authorization.AegisPermission("Aegis.Route.Sync")]
	public async Task<IActionResult> Sync(CancellationToken ct) {
		// Sync is the only action that skips the mediator, so no MediatR pipeline behavior runs
		// for it.
		await _discovery.SyncAsync(ct);
		return NoContent();
	}

	[HttpPost("{id:guid}/permissions")]
	[Authorization.AegisPermission("Aegis.Route.AssignPermission")]
	public async Task<IActionResult> AssignPermissions(Guid id, [FromBody] AssignBody body, CancellationToken ct) {
		await _mediator.Send(new AssignRoutePermissionsCommand(id, body.Permissions, body.Mode, body.Replace), ct);
		return NoContent();
	}

	/// <summary>
	/// Role assignment is gated by the same permission as permission assignment, so no separate
	/// role-assignment permission is checked here.
	/// </summary>
	[HttpPost("{id:guid}/roles")]
	[Authorization.AegisPermission("Aegis.Route.AssignPermission")]
	public async Task<IActionResult> AssignRoles(Guid id, [FromBody] AssignRolesBody body, CancellationToken ct) {
		await _mediator.Send(new AssignRouteRolesCommand(id, body.Roles, body.Mode, body.Replace), ct);
		return NoContent();
	}

	/// <summary>
	/// Mode is the string "any" and Replace is false when the JSON omits them. Mode is passed on as
	/// text with no check in this controller.
	/// </summary>
	public sealed record AssignBody(IReadOnlyList<string> Permissions, string Mode = "any", bool Replace = false);
	public sealed record AssignRolesBody(IReadOnlyList<string> Roles, string Mode = "any", bool Replace = false);

	[HttpPost("register-frontend")]
	[Authorization.AegisPermission("Aegis.Route.Sync")]
	public async Task<IActionResult> RegisterFrontend([FromBody] RegisterFrontendBody body, CancellationToken ct) {
		// Only the route list is forwarded, and the wrapper record exists so the JSON carries a
		// Routes property.
		await _mediator.Send(new RegisterFrontendRoutesCommand(body.Routes), ct);
		return NoContent();
	}

	public sealed record RegisterFrontendBody(IReadOnlyList<FrontendRouteEntry> Routes);
}
