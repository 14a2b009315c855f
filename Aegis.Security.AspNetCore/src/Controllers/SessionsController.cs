/*
 * Lets any authenticated caller list and revoke sessions through MediatR. Neither request carries
 * a user id, so the controller itself does not choose whose sessions are affected.
 */
using Aegis.Security.Application.Sessions;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Aegis.Security.AspNetCore.Controllers;

/// <summary>User-scoped session endpoints. No-permission attribute — only <c>[Authorize]</c>.</summary>
[ApiController]
[Route("sessions")]
[Authorize]
public sealed class SessionsController : ControllerBase {
	private readonly IMediator _mediator;

	public SessionsController(IMediator mediator) {
		_mediator = mediator;
	}

	[HttpGet]
	public async Task<IActionResult> List(CancellationToken ct) {
		var r = await _mediator.Send(new ListMySessionsQuery(), ct);
		return Ok(r);
	}

	[HttpDelete("{id:guid}")]
	public async Task<IActionResult> Revoke(Guid id, CancellationToken ct) {
		// Returns 204 with no body unless the handler throws.
		await _mediator.Send(new RevokeSessionCommand(id), ct);
		return NoContent();
	}
}
