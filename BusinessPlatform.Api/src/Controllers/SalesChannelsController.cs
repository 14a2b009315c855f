/*
 * Exposes a tenant's sales channels as list, create, update and delete actions, each handing its
 * work straight to the injected channel service. The list returns the service value through Ok,
 * while the write actions map the service's result through ApiResults.
 */
using Microsoft.AspNetCore.Mvc;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Domain.Common;

namespace BusinessPlatform.Api.Controllers;

/// Owner Settings → Sales channels on a sale. Tenant-scoped, list/add/edit/delete.
[ApiController]
[Route("api/sales-channels")]
public sealed class SalesChannelsController : TenantControllerBase
{
    private readonly ISalesChannelService _channels;

    public SalesChannelsController(ISalesChannelService channels) => _channels = channels;

    /// <summary>
    /// activeOnly defaults to false, so a bare GET asks the service for every channel, inactive
    /// ones included.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] bool activeOnly = false, CancellationToken ct = default)
        => Ok(await _channels.ListAsync(activeOnly, ct));

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveSalesChannel input, CancellationToken ct)
        => ApiResults.ToOk(await _channels.CreateAsync(input, ct));

    /// <summary>
    /// The guid constraint keeps a non-GUID id from matching this route, and create and update
    /// share the SaveSalesChannel input shape.
    /// </summary>
    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] SaveSalesChannel input, CancellationToken ct)
        => ApiResults.ToOk(await _channels.UpdateAsync(id, input, ct));

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
        => ApiResults.ToNoContent(await _channels.DeleteAsync(id, ct));
}
