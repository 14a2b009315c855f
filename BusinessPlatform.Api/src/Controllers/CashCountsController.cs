/*
 * Lists and records cash counts for one payment account under the payments feature gate, taking
 * the account id from the shared route prefix and forwarding it with each request to
 * ICashCountService.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Finance;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Cash counts: the physically counted money in each till.
/// Feature key: payments.
/// </summary>
[ApiController]
[Route("api/payments/accounts/{accountId:guid}/counts")]
[RequiresFeature("payments")]
public sealed class CashCountsController : TenantControllerBase
{
    private readonly ICashCountService _counts;
    public CashCountsController(ICashCountService counts) { _counts = counts; }

    /// <summary>
    /// take defaults to 20 when the query omits it, and the value is passed to the service without
    /// any check here.
    /// </summary>
    [HttpGet]
    public async Task<IActionResult> History(Guid accountId, [FromQuery] int take = 20, CancellationToken ct = default)
        => Ok(await _counts.HistoryAsync(accountId, take, ct));

    [HttpPost]
    public async Task<IActionResult> Record(Guid accountId, [FromBody] RecordCashCount input, CancellationToken ct)
        => ApiResults.ToOk(await _counts.RecordAsync(accountId, input, ct));
}
