/*
 * Returns a page of audit entries by sending skip and take to a ListAuditQuery through MediatR.
 */
using Aegis.Security.Application.Audit;
using Aegis.Security.AspNetCore.Authorization;
using MediatR;
using Microsoft.AspNetCore.Mvc;

namespace Aegis.Security.AspNetCore.Controllers;

[ApiController]
[Route("audit")]
public sealed class AuditController : ControllerBase
{
    private readonly IMediator _mediator;
    public AuditController(IMediator mediator) => _mediator = mediator;

    [HttpGet]
    [AegisPermission("Aegis.Audit.Read", "any")]
    public async Task<IActionResult> List([FromQuery] int skip = 0, [FromQuery] int take = 100, CancellationToken ct = default)
    {
        var result = await _mediator.Send(new ListAuditQuery(skip, take), ct);
        return Ok(result);
    }
}
