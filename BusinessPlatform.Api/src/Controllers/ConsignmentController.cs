using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Consignment;
using BusinessPlatform.Application.Sales;
using Aegis.Security.Core.Abstractions;
using BusinessPlatform.Domain.Consignment;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Consignment — goods a third party brings in to sell on commission. The stock is theirs until it
/// sells; the service works out what each lot is worth, what to keep and what to pay. Behind the
/// purchases module.
/// </summary>
[ApiController]
[Route("api/purchases/consignment")]
[RequiresFeature("purchases")]
public sealed class ConsignmentController : TenantControllerBase
{
    private readonly IConsignmentService _consignment;
    private readonly IPermissionEvaluator _permissions;
    private readonly BusinessPlatform.Domain.Common.ICurrentUser _user;

    /// <summary>
    /// Each request gets the current user through this constructor; the settle check reads its
    /// identity and permission strings.
    /// </summary>
    public ConsignmentController(IConsignmentService consignment, IPermissionEvaluator permissions,
        BusinessPlatform.Domain.Common.ICurrentUser user)
    {
        _consignment = consignment;
        _permissions = permissions;
        _user = user;
    }

    /// <summary>
    /// Only the first seven paging and date fields go into the list query; the status and consignor
    /// filters travel beside it, and the fifth slot stays null here.
    /// </summary>
    [HttpGet("lots")]
    public async Task<IActionResult> Lots([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] string? sort = null, [FromQuery] DateOnly? from = null,
        [FromQuery] DateOnly? to = null, [FromQuery] ConsignmentLotStatus? status = null,
        [FromQuery] Guid? consignorId = null, CancellationToken ct = default)
        => Ok(await _consignment.ListLotsAsync(new(page, pageSize, search, null, sort, from, to), status,
            consignorId, ct));

    [HttpGet("lots/{id:guid}")]
    public async Task<IActionResult> Lot(Guid id, CancellationToken ct)
        => (await _consignment.GetLotAsync(id, ct)).ToOk();

    [HttpPost("lots")]
    public async Task<IActionResult> Receive([FromBody] ReceiveLot input, CancellationToken ct)
        => (await _consignment.ReceiveLotAsync(input, ct)).ToOk();

    /// <summary>
    /// A missing body binds to null, so it is swapped for a cancel document with no reason rather
    /// than passed on.
    /// </summary>
    [HttpPost("lots/{id:guid}/cancel")]
    public async Task<IActionResult> CancelLot(Guid id, [FromBody] CancelDocument? input, CancellationToken ct = default)
        => (await _consignment.CancelLotAsync(id, input ?? new(null), ct)).ToNoContent();

    // Preview first — confirm the keep/pay split before anything is committed.
    [HttpPost("lots/{id:guid}/settlement-preview")]
    public async Task<IActionResult> Preview(Guid id, [FromBody] SettleLot input, CancellationToken ct)
        => (await _consignment.PreviewSettlementAsync(id, input, ct)).ToOk();

    /// <summary>
    /// Settling takes the right to settle; the right to make payments is only asked for when a
    /// charge goes to another party.
    /// </summary>
    [HttpPost("lots/{id:guid}/settle")]
    public async Task<IActionResult> Settle(Guid id, [FromBody] SettleLot input, CancellationToken ct)
    {
        // Charging the seller is deductive — no money moves out. But paying another party
        // moves cash out, and holding that right is not the same as paying people in general.
        // So it needs both: hold the right to settle, and hold the right to make payments.
        if ((input.Charges?.Any(c => !c.KeptByArat) ?? false) && !await CanPayOutAsync(ct))
            return ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden(
                "Paying charges on to others moves cash out. You also need the right to make payments."));

        // When the check passes, the service still applies its own rules to the lot and the split.
        return (await _consignment.SettleLotAsync(id, input, ct)).ToOk();
    }

    // Payment.Create is a grantable permission, so this is a real check the user can pass.
    private async Task<bool> CanPayOutAsync(CancellationToken ct)
        => _user.IsAuthenticated
           && (await _permissions.GetEffectiveStringsAsync(_user.UserId, ct))
               .Contains("Payment.Create");

    /// <summary>
    /// The settlement list takes no sort, so the sort slot is null as well as the fourth.
    /// </summary>
    [HttpGet("settlements")]
    public async Task<IActionResult> Settlements([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        CancellationToken ct = default)
        => Ok(await _consignment.ListSettlementsAsync(new(page, pageSize, search, null, null, from, to), ct));

    [HttpGet("settlements/{id:guid}")]
    public async Task<IActionResult> Settlement(Guid id, CancellationToken ct)
        => (await _consignment.GetSettlementAsync(id, ct)).ToOk();

    /// <summary>
    /// As with lots, an empty body becomes a cancel document with no reason.
    /// </summary>
    [HttpPost("settlements/{id:guid}/cancel")]
    public async Task<IActionResult> CancelSettlement(Guid id, [FromBody] CancelDocument? input,
        CancellationToken ct = default)
        => (await _consignment.CancelSettlementAsync(id, input ?? new(null), ct)).ToNoContent();

    [HttpGet("advances")]
    public async Task<IActionResult> Advances([FromQuery] Guid? consignorId, CancellationToken ct)
        => Ok(await _consignment.ListAdvancesAsync(consignorId, ct));

    // A cash advance out the door — takes the same permission the cash desk payment does.
    [HttpPost("advances"), AlsoRequires("Payment.Create")]
    public async Task<IActionResult> RecordAdvance([FromBody] RecordAdvance input, CancellationToken ct)
        => (await _consignment.RecordAdvanceAsync(input, ct)).ToOk();

    /// <summary>
    /// Cancelling an advance needs no payment permission here, unlike recording one.
    /// </summary>
    [HttpPost("advances/{id:guid}/cancel")]
    public async Task<IActionResult> CancelAdvance(Guid id, [FromBody] CancelDocument? input,
        CancellationToken ct = default)
        => (await _consignment.CancelAdvanceAsync(id, input ?? new(null), ct)).ToNoContent();

    /// <summary>
    /// The statement is keyed by the consignor's party id, not by a lot or a settlement.
    /// </summary>
    [HttpGet("consignors/{partyId:guid}/statement")]
    public async Task<IActionResult> Statement(Guid partyId, CancellationToken ct)
        => (await _consignment.StatementAsync(partyId, ct)).ToOk();

    [HttpGet("summary")]
    public async Task<IActionResult> Summary([FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        CancellationToken ct)
        => Ok(await _consignment.SummaryAsync(from, to, ct));
}

/// <summary>
/// At the till, consignment lots live on the same screen as any other stock — there has to be a
/// way to find a product's open lots before the item can be rung up or held.
/// </summary>
[ApiController]
[Route("api/sales/consignment-lots")]
[RequiresFeature("pos")]
public sealed class ConsignmentPosController : TenantControllerBase
{
    private readonly IConsignmentService _consignment;

    public ConsignmentPosController(IConsignmentService consignment) => _consignment = consignment;

    /// <summary>
    /// Either id may be left out; what an empty filter returns is up to the service.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> Open([FromQuery] Guid? productId, [FromQuery] Guid? variantId,
        CancellationToken ct)
        => Ok(await _consignment.OpenLotsAsync(productId, variantId, ct));
}
