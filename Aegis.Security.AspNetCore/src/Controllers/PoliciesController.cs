/*
 * Manages policies over HTTP under the "policies" route: list, read, create, update and delete,
 * plus linking policies to routes, menus and roles. Each action is guarded by an AegisPermission
 * attribute and passes its work to MediatR with no logic of its own. It returns the handler's
 * result as 200 OK, or 204 No Content where no result is sent back.
 */
using Aegis.Security.Application.Common;
using Aegis.Security.Application.Dtos;
using Aegis.Security.Application.Policies;
using Aegis.Security.AspNetCore.Authorization;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace Aegis.Security.AspNetCore.Controllers;

/// <summary>
/// CRUD de políticas ABAC. Gestión via API + asignación de políticas a
/// rutas/menus/roles.
/// </summary>
[ApiController]
[Route("policies")]
public sealed class PoliciesController : ControllerBase
{
    private readonly IMediator _mediator;
    public PoliciesController(IMediator mediator) => _mediator = mediator;

    [HttpGet]
    [AegisPermission("Aegis.Policy.List", "any")]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        var result = await _mediator.Send(new ListPoliciesQuery(), ct);
        return Ok(result);
    }

    [HttpGet("{id:guid}")]
    [AegisPermission("Aegis.Policy.Read", "any")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
    {
        var result = await _mediator.Send(new GetPolicyQuery(id), ct);
        return Ok(result);
    }

    [HttpPost]
    [AegisPermission("Aegis.Policy.Create", "any")]
    public async Task<IActionResult> Create([FromBody] CreatePolicyCommand cmd, CancellationToken ct)
    {
        var result = await _mediator.Send(cmd, ct);
        return Ok(result);
    }

    [HttpPut("{id:guid}")]
    [AegisPermission("Aegis.Policy.Update", "any")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpdatePolicyBody body, CancellationToken ct)
    {
        // The route id and the body fields are passed to UpdatePolicyCommand by position, so their
        // order must follow that command's parameter order. Effect and Combinator arrive as raw
        // strings and are not checked here.
        var result = await _mediator.Send(new UpdatePolicyCommand(
            id, body.DisplayName, body.Description, body.Effect, body.Combinator,
            body.Priority, body.IsActive, body.Rules), ct);
        return Ok(result);
    }

    [HttpDelete("{id:guid}")]
    [AegisPermission("Aegis.Policy.Delete", "any")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        await _mediator.Send(new DeletePolicyCommand(id), ct);
        return NoContent();
    }

    /// <summary>
    /// The three assign actions share one permission name and one body shape. They differ only in
    /// the target id and the command type they build.
    /// </summary>
    [HttpPost("routes/{routeId:guid}")]
    [AegisPermission("Aegis.Policy.Assign", "any")]
    public async Task<IActionResult> AssignToRoute(Guid routeId, [FromBody] AssignPolicyBody body, CancellationToken ct)
    {
        // PolicyIds and Replace are forwarded untouched, so an empty list or duplicate ids reach
        // the handler as they are.
        await _mediator.Send(new AssignRoutePoliciesCommand(routeId, body.PolicyIds, body.Replace), ct);
        return NoContent();
    }

    [HttpPost("menus/{menuId:guid}")]
    [AegisPermission("Aegis.Policy.Assign", "any")]
    public async Task<IActionResult> AssignToMenu(Guid menuId, [FromBody] AssignPolicyBody body, CancellationToken ct)
    {
        await _mediator.Send(new AssignMenuPoliciesCommand(menuId, body.PolicyIds, body.Replace), ct);
        return NoContent();
    }

    [HttpPost("roles/{roleId:guid}")]
    [AegisPermission("Aegis.Policy.Assign", "any")]
    public async Task<IActionResult> AssignToRole(Guid roleId, [FromBody] AssignPolicyBody body, CancellationToken ct)
    {
        await _mediator.Send(new AssignRolePoliciesCommand(roleId, body.PolicyIds, body.Replace), ct);
        return NoContent();
    }

    /// <summary>
    /// Every field is nullable, and the policy id comes from the route rather than this body.
    /// </summary>
    public sealed record UpdatePolicyBody(
        string? DisplayName,
        string? Description,
        string? Effect,
        string? Combinator,
        int? Priority,
        bool? IsActive,
        IReadOnlyList<PolicyRuleInput>? Rules);

    /// <summary>
    /// Replace is true unless the caller sets it. Its effect on existing assignments is decided by
    /// the handler.
    /// </summary>
    public sealed record AssignPolicyBody(
        IReadOnlyList<Guid> PolicyIds,
        bool Replace = true);
}
