/*
 * Offers read-only views of a party's packs. The class has no route prefix, so each action carries
 * its full path under a different base.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Packs;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

[ApiController]
public sealed class PacksController(IPackService packs) : TenantControllerBase
{
    [HttpGet("api/parties/{partyId:guid}/packs")]
    public async Task<IActionResult> ForCustomer(Guid partyId, [FromQuery] bool openOnly = false, CancellationToken ct = default)
        => Ok(await packs.ForCustomerAsync(partyId, openOnly, ct));

    /// <summary>
    /// Both ids come from the query string, and the service lists the packs of that party that
    /// apply to that product.
    /// </summary>
    [HttpGet("api/sales/packs")]
    public async Task<IActionResult> Redeemable(
        [FromQuery] Guid partyId, [FromQuery] Guid productId, CancellationToken ct = default)
        => Ok(await packs.RedeemableAsync(partyId, productId, ct));
}
