/*
 * Exposes user administration over HTTP under the "users" route. Each action builds a MediatR
 * request from route, query and body values and sends it with the request's cancellation token.
 * Actions whose handler returns a value send it back as 200 OK, and the others answer 204 No
 * Content. Each action is marked with an AegisPermission attribute that names a permission and the
 * value "any".
 */
using Aegis.Security.Application.Users;
using Aegis.Security.AspNetCore.Authorization;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace Aegis.Security.AspNetCore.Controllers;

[ApiController]
[Route("users")]
public sealed class UsersController : ControllerBase
{
    private readonly IMediator _mediator;

    public UsersController(IMediator mediator)
    {
        _mediator = mediator;
    }

    /// <summary>
    /// When the query string omits them, skip is 0, take is 50 and search is null, so GET
    /// users?skip=100 sends ListUsersQuery(100, 50, null). The values reach the query unchanged.
    /// </summary>
    [HttpGet]
    [AegisPermission("Aegis.User.List", "any")]
    public async Task<IActionResult> List([FromQuery] int skip = 0, [FromQuery] int take = 50, [FromQuery] string? search = null, CancellationToken ct = default)
    {
        var result = await _mediator.Send(new ListUsersQuery(skip, take, search), ct);
        return Ok(result);
    }

    /// <summary>
    /// The guid route constraint means a segment that is not a GUID does not match this route, so
    /// it never reaches the action.
    /// </summary>
    [HttpGet("{id:guid}")]
    [AegisPermission("Aegis.User.Read", "any")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
    {
        var result = await _mediator.Send(new GetUserQuery(id), ct);
        return Ok(result);
    }

    [HttpPost]
    [AegisPermission("Aegis.User.Create", "any")]
    public async Task<IActionResult> Create([FromBody] CreateUserCommand cmd, CancellationToken ct)
    {
        // The bound body is the command itself and is sent without any changes.
        var result = await _mediator.Send(cmd, ct);
        return Ok(result);
    }

    [HttpPut("{id:guid}")]
    [AegisPermission("Aegis.User.Update", "any")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateUserBody body, CancellationToken ct)
    {
        // The id is taken from the route, not from the body, and the nullable body fields are
        // passed through as given, nulls included.
        var result = await _mediator.Send(new UpdateUserCommand(id, body.Email, body.DisplayName, body.PhoneNumber, body.EmailConfirmed), ct);
        return Ok(result);
    }

    [HttpDelete("{id:guid}")]
    [AegisPermission("Aegis.User.Delete", "any")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        await _mediator.Send(new DeleteUserCommand(id), ct);
        return NoContent();
    }

    [HttpPost("{id:guid}/lock")]
    [AegisPermission("Aegis.User.Lock", "any")]
    public async Task<IActionResult> Lock(Guid id, [FromBody] LockBody body, CancellationToken ct)
    {
        // A null Minutes is passed on unchanged.
        await _mediator.Send(new LockUserCommand(id, body.Minutes), ct);
        return NoContent();
    }

    [HttpPost("{id:guid}/unlock")]
    [AegisPermission("Aegis.User.Unlock", "any")]
    public async Task<IActionResult> Unlock(Guid id, CancellationToken ct)
    {
        await _mediator.Send(new UnlockUserCommand(id), ct);
        return NoContent();
    }

    [HttpPost("{id:guid}/roles")]
    [AegisPermission("Aegis.User.AssignRole", "any")]
    public async Task<IActionResult> AssignRoles(Guid id, [FromBody] AssignRolesBody body, CancellationToken ct)
    {
        await _mediator.Send(new AssignRolesCommand(id, body.Roles, body.Replace), ct);
        return NoContent();
    }

    [HttpPost("{id:guid}/permissions")]
    [AegisPermission("Aegis.User.GrantPermission", "any")]
    public async Task<IActionResult> GrantPermissions(Guid id, [FromBody] GrantBody body, CancellationToken ct)
    {
        await _mediator.Send(new GrantUserPermissionsCommand(id, body.Permissions, body.Grant), ct);
        return NoContent();
    }

    [HttpPost("{id:guid}/password")]
    [AegisPermission("Aegis.User.ResetPassword", "any")]
    public async Task<IActionResult> ResetPassword(Guid id, [FromBody] ResetPasswordBody body, CancellationToken ct)
    {
        // The new password goes into the command exactly as it arrives in the body.
        await _mediator.Send(new AdminResetPasswordCommand(id, body.NewPassword), ct);
        return NoContent();
    }

    public sealed record UpdateUserBody(string? Email, string? DisplayName, string? PhoneNumber, bool? EmailConfirmed);
    public sealed record LockBody(int? Minutes);
    /// <summary>
    /// When a JSON body leaves out Replace, the constructor default is used, so the command
    /// receives false.
    /// </summary>
    public sealed record AssignRolesBody(IReadOnlyList<string> Roles, bool Replace = false);
    /// <summary>
    /// When a body leaves out Grant, the command receives true.
    /// </summary>
    public sealed record GrantBody(IReadOnlyList<string> Permissions, bool Grant = true);
    public sealed record ResetPasswordBody(string NewPassword);
}
