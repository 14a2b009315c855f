/*
 * Exposes coupon management over HTTP behind the sales_coupons feature; each action hands its
 * route and body values straight to the coupon service and shapes the reply from what it returns.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Sales;
using BusinessPlatform.Application.Tenancy;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Coupons — a code and the discount it buys.</summary>
[ApiController]
[Route("api/coupons")]
[RequiresFeature("sales_coupons")]
public sealed class CouponsController : TenantControllerBase
{
    private readonly ISalesCouponService _coupons;

    public CouponsController(ISalesCouponService coupons) => _coupons = coupons;

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
        => Ok(await _coupons.ListAsync(ct));

    /// <summary>
    /// Create and Update take the same SaveSalesCoupon body, and Update adds the coupon id from the
    /// route.
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> Create([FromBody] SaveSalesCoupon input, CancellationToken ct)
        => (await _coupons.CreateAsync(input, ct)).ToOk();

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] SaveSalesCoupon input, CancellationToken ct)
        => (await _coupons.UpdateAsync(id, input, ct)).ToOk();

    /// <summary>
    /// Delete passes its result through ToNoContent, while Create, Update and Check go through
    /// ToOk.
    /// </summary>
    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
        => (await _coupons.DeleteAsync(id, ct)).ToNoContent();

    /// <summary>
    /// List and Redemptions wrap the service's return value in Ok directly, with no result
    /// conversion.
    /// </summary>
    [HttpGet("{id:guid}/redemptions")]
    public async Task<IActionResult> Redemptions(Guid id, CancellationToken ct)
        => Ok(await _coupons.RedemptionsAsync(id, ct));

    [HttpPost("check")]
    public async Task<IActionResult> Check([FromBody] CouponCheckInput input, CancellationToken ct)
        => (await _coupons.CheckAsync(input, ct)).ToOk();
}
