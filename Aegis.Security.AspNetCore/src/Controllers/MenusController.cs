/*
 * Exposes HTTP endpoints under the menus route and turns each request into a MediatR query or
 * command sent through the injected mediator, so no menu logic lives here. Route ids and body
 * records are merged into command objects before sending. Every action except Me is gated by an
 * AegisPermission attribute naming a menu permission. List, Me, Create and Update return 200 with
 * the handler's result, while the other writes discard it and return 204.
 */
using Aegis.Security.Application.Menus;
using Aegis.Security.AspNetCore.Authorization;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;


namespace Aegis.Security.AspNetCore.Controllers;


[ApiController]
[Route("menus")]
public sealed class MenusController : ControllerBase
{
    private readonly IMediator _mediator;
    public MenusController(IMediator mediator) { _mediator = mediator; }

    [HttpGet]
    [AegisPermission("Aegis.Menu.List", "any")]
    public async Task<IActionResult> List(CancellationToken ct)
        => Ok(await _mediator.Send(new ListMenusQuery(), ct));

    /// <summary>
    /// Unlike the other actions, this one needs only an authenticated caller, not a named
    /// permission. The query carries no user id, so its handler decides whose menu is built.
    /// </summary>
    [HttpGet("me")]
    [Authorize]
    public async Task<IActionResult> Me(CancellationToken ct)
        => Ok(await _mediator.Send(new GetCurrentMenuQuery(), ct));

    /// <summary>
    /// The bound command goes to the mediator unchanged, and the response is 200 with the handler's
    /// result rather than 201 with a location.
    /// </summary>
    [HttpPost]
    [AegisPermission("Aegis.Menu.Create", "any")]
    public async Task<IActionResult> Create([FromBody] CreateMenuCommand cmd, CancellationToken ct)
        => Ok(await _mediator.Send(cmd, ct));

    /// <summary>
    /// The id comes from the route, not the body, and the guid constraint sends a non-GUID segment
    /// to no route, which gives a 404. Body fields are copied by position into UpdateMenuCommand,
    /// so a new field must be added to both records in matching order.
    /// </summary>
    [HttpPut("{id:guid}")]
    [AegisPermission("Aegis.Menu.Update", "any")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdateMenuBody body, CancellationToken ct)
        => Ok(await _mediator.Send(new UpdateMenuCommand(id, body.DisplayName, body.Icon, body.Url,
            body.ModuleId, body.Order, body.IsVisible, body.OpenInNewTab, body.CssClass,
            body.ParentId, body.ClearParent), ct));

    [HttpDelete("{id:guid}")]
    [AegisPermission("Aegis.Menu.Delete", "any")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    { await _mediator.Send(new DeleteMenuCommand(id), ct); return NoContent(); }

    /// <summary>
    /// Reordering and both assignment endpoints share the Aegis.Menu.Manage permission instead of
    /// having their own.
    /// </summary>
    [HttpPatch("reorder")]
    [AegisPermission("Aegis.Menu.Manage", "any")]
    public async Task<IActionResult> Reorder([FromBody] ReorderMenusCommand cmd, CancellationToken ct)
    { await _mediator.Send(cmd, ct); return NoContent(); }

    [HttpPost("{id:guid}/permissions")]
    [AegisPermission("Aegis.Menu.Manage", "any")]
    public async Task<IActionResult> AssignPermissions(Guid id, [FromBody] AssignPermBody body, CancellationToken ct)
    { await _mediator.Send(new AssignMenuPermissionsCommand(id, body.Permissions, body.Replace), ct); return NoContent(); }

    [HttpPost("{id:guid}/roles")]
    [AegisPermission("Aegis.Menu.Manage", "any")]
    public async Task<IActionResult> AssignRoles(Guid id, [FromBody] AssignRolesBody body, CancellationToken ct)
    { await _mediator.Send(new AssignMenuRolesCommand(id, body.Roles, body.Replace), ct); return NoContent(); }

    /// <summary>
    /// ParentId and ClearParent have defaults, so a JSON body may leave them out and they bind as
    /// null and false. Both are forwarded separately to the command.
    /// </summary>
    public sealed record UpdateMenuBody(
    string? DisplayName,
    string? Icon,
    string? Url,
    Guid? ModuleId,
    int? Order,
    bool? IsVisible,
    bool? OpenInNewTab,
    string? CssClass,
    Guid? ParentId = null,
    bool ClearParent = false);

    /// <summary>
    /// Replace defaults to false when the JSON leaves it out, and the name list is forwarded to the
    /// command as received.
    /// </summary>
    public sealed record AssignPermBody(IReadOnlyList<string> Permissions, bool Replace = false);
    public sealed record AssignRolesBody(IReadOnlyList<string> Roles, bool Replace = false);
}
