/*
 * Serves party endpoints behind the "parties" feature flag, delegating to IPartyService and, for
 * the overview, to IPartyOverviewService together with CostAccess. Reads are marked
 * AllowWithoutSubscription, but writes are not. Balance adjustment, waiving and waiver cancelling
 * each also require OwnerApproval with their own ApprovalKind.
 */
using BusinessPlatform.Api.Approvals;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Parties;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Approvals;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Parties — suppliers, customers, or both.</summary>
[ApiController]
[Route("api/parties")]
[RequiresFeature("parties")]
public sealed class PartiesController(IPartyService parties, IPartyOverviewService overview, CostAccess cost) : TenantControllerBase
{
    /// <summary>
    /// Paging, search, filter and sort go into a PageRequest whose parameter order puts filter
    /// before sort, while kind and activeOnly are passed beside it.
    /// </summary>
    [AllowWithoutSubscription]
    [HttpGet]
    public async Task<IActionResult> List([FromQuery] int page = 1, [FromQuery] int pageSize = 25,
        [FromQuery] string? search = null, [FromQuery] PartyKind? kind = null, [FromQuery] bool activeOnly = false,
        [FromQuery] string? sort = null, [FromQuery] string? filter = null,
        CancellationToken ct = default)
        => Ok(await parties.ListAsync(
            new PageRequest(page, pageSize, search, filter, sort), kind, activeOnly, ct));

    [AllowWithoutSubscription]
    [HttpGet("duplicate-phones")]
    public async Task<IActionResult> DuplicatePhones(CancellationToken ct)
        => Ok(await parties.DuplicatePhonesAsync(ct));

    [AllowWithoutSubscription]
    [HttpGet("{id:guid}")]
    public async Task<IActionResult> Get(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await parties.GetAsync(id, ct));

    [HttpPost]

    public async Task<IActionResult> Create([FromBody] SaveParty input, CancellationToken ct)
        => ApiResults.ToOk(await parties.CreateAsync(input, ct));

    [HttpPut("{id:guid}")]

    public async Task<IActionResult> Update(Guid id, [FromBody] SaveParty input, CancellationToken ct)
        => ApiResults.ToOk(await parties.UpdateAsync(id, input, ct));

    /// <summary>
    /// Unlike the parameters delete, this returns the service's value through ToOk rather than a
    /// 204.
    /// </summary>
    [HttpDelete("{id:guid}")]

    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await parties.DeleteAsync(id, ct));

    /// <summary>
    /// OwnerApproval with PartyBalanceAdjustment applies before the service changes the balance.
    /// </summary>
    [HttpPost("{id:guid}/adjust-balance")]
    [OwnerApproval(ApprovalKind.PartyBalanceAdjustment)]
    public async Task<IActionResult> AdjustBalance(Guid id, [FromBody] AdjustPartyBalance input, CancellationToken ct)
        => ApiResults.ToOk(await parties.AdjustBalanceAsync(id, input, ct));

    [HttpPut("{id:guid}/khata")]
    public async Task<IActionResult> SetKhata(Guid id, [FromBody] SetPartyKhata input, CancellationToken ct)
        => ApiResults.ToOk(await parties.SetKhataAsync(id, input, ct));

    [HttpPut("{id:guid}/address")]
    public async Task<IActionResult> SetAddress(Guid id, [FromBody] SetPartyAddress input, CancellationToken ct)
        => ApiResults.ToOk(await parties.SetAddressAsync(id, input, ct));

    /// <summary>
    /// When to is missing it becomes LocalCalendar.Today, and from stays null. Cost visibility is
    /// awaited first and passed to the service. A null result becomes a 404 directly, without going
    /// through ApiResults.
    /// </summary>
    [AllowWithoutSubscription]
    [HttpGet("{id:guid}/overview")]
    public async Task<IActionResult> Overview(Guid id, [FromQuery] DateOnly? from = null,
        [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => await overview.GetAsync(id, from, to ?? LocalCalendar.Today, await cost.CanSeeAsync(ct), ct) is { } data
            ? Ok(data) : NotFound();

    [AllowWithoutSubscription]
    [HttpGet("{id:guid}/khata-summary")]
    public async Task<IActionResult> KhataSummary(Guid id, CancellationToken ct)
        => ApiResults.ToOk(await parties.KhataSummaryAsync(id, ct));

    /// <summary>
    /// OwnerApproval with PartyWaive applies to a waive request.
    /// </summary>
    [HttpPost("{id:guid}/waive")]
    [OwnerApproval(ApprovalKind.PartyWaive)]
    public async Task<IActionResult> Waive(Guid id, [FromBody] WaivePartyBalance input, CancellationToken ct)
        => ApiResults.ToOk(await parties.WaiveAsync(id, input, ct));

    /// <summary>
    /// Waiver routes are keyed by the waiver's own id, not the party id.
    /// </summary>
    [HttpGet("waivers/{waiverId:guid}")]
    public async Task<IActionResult> GetWaiver(Guid waiverId, CancellationToken ct)
        => ApiResults.ToOk(await parties.GetWaiverAsync(waiverId, ct));

    /// <summary>
    /// A null reason is passed to the service as an empty string.
    /// </summary>
    [HttpPost("waivers/{waiverId:guid}/cancel")]
    [OwnerApproval(ApprovalKind.WaiverCancel)]
    public async Task<IActionResult> CancelWaiver(Guid waiverId, [FromBody] CancelWaiverInput input, CancellationToken ct)
        => ApiResults.ToOk(await parties.CancelWaiverAsync(waiverId, input.Reason ?? "", ct));

    /// <summary>
    /// take is optional and is passed after the cancellation token, to match the service's
    /// parameter order.
    /// </summary>
    [AllowWithoutSubscription]
    [HttpGet("collection")]
    public async Task<IActionResult> Collection([FromQuery] int? take, CancellationToken ct)
        => Ok(await parties.CollectionListAsync(ct, take));

    [AllowWithoutSubscription]
    [HttpGet("payables")]
    public async Task<IActionResult> Payables([FromQuery] int? take, CancellationToken ct)
        => Ok(await parties.PayablesListAsync(ct, take));

    /// <summary>
    /// This makes the same service call as PartyContainers but passes null in place of a party id.
    /// </summary>
    [HttpGet("containers")]
    public async Task<IActionResult> Containers(CancellationToken ct)
        => Ok(await parties.ContainerHoldingsAsync(null, ct));

    [HttpGet("{id:guid}/containers")]
    public async Task<IActionResult> PartyContainers(Guid id, CancellationToken ct)
        => Ok(await parties.ContainerHoldingsAsync(id, ct));

    /// <summary>
    /// The variants flag is bound from the query string and defaults to false when it is absent.
    /// The SetItemRates action below turns a null body into an empty list before the service
    /// replaces the party's rate set.
    /// </summary>
    [HttpGet("{id:guid}/item-rates")]
    public async Task<IActionResult> ItemRates(Guid id, [FromQuery] bool variants, CancellationToken ct)
        => Ok(await parties.ListItemRatesAsync(id, variants, ct));

    /// <summary>Replaces the party's whole rate set — send [] to clear it entirely.</summary>
    [HttpPut("{id:guid}/item-rates")]
    public async Task<IActionResult> SetItemRates(Guid id, [FromBody] IReadOnlyList<PartyItemRateDto> rates, CancellationToken ct)
        => ApiResults.ToNoContent(await parties.SetItemRatesAsync(id, rates ?? [], ct));

    /// <summary>
    /// The new price tier comes from the body, and the updated value is returned through ToOk.
    /// </summary>
    [HttpPut("{id:guid}/price-tier")]
    public async Task<IActionResult> SetPriceTier(Guid id, [FromBody] SetPartyPriceTier input, CancellationToken ct)
        => ApiResults.ToOk(await parties.SetPriceTierAsync(id, input, ct));
}
