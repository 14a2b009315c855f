/*
 * Exposes admin HTTP endpoints over the desktop payment book by passing route, query and body
 * values straight to IDesktopLicenseSalesService. Reads wrap the service result in Ok directly.
 * Verify, reject, refund and record also pass the caller's UserId from ICurrentUser and return
 * through ApiResults.ToOk. The controller holds no state beyond its two injected services.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Desktop;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The REVENUE book for the desktop product: listing, summary, verification, rejection and refund of
/// payments, and manually recorded payments against a license. Every function here requires an
/// authenticated user.
/// </summary>
[ApiController]
[Authorize]
[Route("api/admin/billing/desktop-payments")]
public sealed class DesktopPaymentsAdminController : ControllerBase
{
    private readonly IDesktopLicenseSalesService _sales;
    /// <summary>
    /// Supplies the acting user's id to each of the four state-changing calls below.
    /// </summary>
    private readonly ICurrentUser _user;

    public DesktopPaymentsAdminController(IDesktopLicenseSalesService sales, ICurrentUser user)
    {
        _sales = sales;
        _user = user;
    }

    /// <summary>
    /// With no query string this asks for page 1 of 25 rows with no search, and a null status is
    /// passed to the service as is.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> List(
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] PaymentVerificationStatus? status = null,
        CancellationToken ct = default)
        => Ok(await _sales.ListPaymentsAsync(new PageRequest(page, pageSize, search), status, ct));

    [HttpGet("summary")]
    public async Task<IActionResult> Summary(CancellationToken ct)
        => Ok(await _sales.SummaryAsync(ct));

    /// <summary>
    /// The guid route constraint means a non-GUID id does not match this route.
    /// </summary>
    [HttpPost("{id:guid}/verify")]
    public async Task<IActionResult> Verify(Guid id, VerifyDesktopOrderInput input, CancellationToken ct)
        => ApiResults.ToOk(await _sales.VerifyAsync(id, input, _user.UserId, ct));

    /// <summary>
    /// Only Reason from the body reaches the service, whereas verify and refund pass the whole
    /// input object.
    /// </summary>
    [HttpPost("{id:guid}/reject")]
    public async Task<IActionResult> Reject(Guid id, RejectDesktopOrderInput input, CancellationToken ct)
        => ApiResults.ToOk(await _sales.RejectAsync(id, input.Reason, _user.UserId, ct));

    [HttpPost("{id:guid}/refund")]
    public async Task<IActionResult> Refund(Guid id, RefundDesktopOrderInput input, CancellationToken ct)
        => ApiResults.ToOk(await _sales.RefundAsync(id, input, _user.UserId, ct));

    /// <summary>
    /// Manually records a payment against a license.
    /// </summary>
    [HttpPost("licenses/{licenseId:guid}")]
    public async Task<IActionResult> Record(Guid licenseId, RecordDesktopPaymentInput input, CancellationToken ct)
        => ApiResults.ToOk(await _sales.RecordPaymentAsync(licenseId, input, _user.UserId, ct));
}
