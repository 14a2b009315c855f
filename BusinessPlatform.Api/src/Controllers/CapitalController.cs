/*
 * Exposes the capital and financing endpoints under api/capital as thin pass-throughs to one
 * injected ICapitalService. Each action hands its route id, bound body and request
 * CancellationToken straight to the matching service method. Collection and per-loan reads wrap
 * the service value in Ok, while creates, updates, cancels and payments return through
 * ApiResults.ToOk. The controller holds no state besides that service reference, so any rule about
 * validity or order between calls lies in the service. Every action sits under the class-level
 * RequiresFeature attribute for capital_assets.
 */
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Capital;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Capital &amp; financing: owner capital &amp; drawings, loans &amp; their repayment schedules.
/// Feature key: capital_assets.
/// </summary>
[ApiController]
[Route("api/capital")]
[RequiresFeature("capital_assets")]
public sealed class CapitalController : TenantControllerBase
{
    private readonly ICapitalService _capital;
    public CapitalController(ICapitalService capital) { _capital = capital; }

    [HttpGet("summary")]
    public async Task<IActionResult> Summary(CancellationToken ct)
        => Ok(await _capital.SummaryAsync(ct));

    [HttpGet("owner-equity")]
    public async Task<IActionResult> OwnerEquity(CancellationToken ct)
        => Ok(await _capital.ListOwnerEquityAsync(ct));

    [HttpPost("owner-equity")]
    public async Task<IActionResult> CreateOwnerEquity([FromBody] CreateOwnerEquity input, CancellationToken ct)
        => ApiResults.ToOk(await _capital.CreateOwnerEquityAsync(input, ct));

    /// <summary>
    /// The {id:guid} constraint means a non-GUID id segment never matches this route, so the
    /// service only ever receives a parsed Guid.
    /// </summary>
    [HttpPut("owner-equity/{id:guid}")]
    public async Task<IActionResult> UpdateOwnerEquity(Guid id, [FromBody] UpdateOwnerEquity input, CancellationToken ct)
        => ApiResults.ToOk(await _capital.UpdateOwnerEquityAsync(id, input, ct));

    /// <summary>
    /// Cancelling is a POST to a /cancel sub-route carrying a CancelRecord body rather than an HTTP
    /// DELETE, and loans follow the same pattern.
    /// </summary>
    [HttpPost("owner-equity/{id:guid}/cancel")]
    public async Task<IActionResult> CancelOwnerEquity(Guid id, [FromBody] CancelRecord input, CancellationToken ct)
        => ApiResults.ToOk(await _capital.CancelOwnerEquityAsync(id, input, ct));

    [HttpPut("loans/{id:guid}")]
    public async Task<IActionResult> UpdateLoan(Guid id, [FromBody] UpdateLoan input, CancellationToken ct)
        => ApiResults.ToOk(await _capital.UpdateLoanAsync(id, input, ct));

    [HttpPost("loans/{id:guid}/cancel")]
    public async Task<IActionResult> CancelLoan(Guid id, [FromBody] CancelRecord input, CancellationToken ct)
        => ApiResults.ToOk(await _capital.CancelLoanAsync(id, input, ct));

    [HttpGet("loans")]
    public async Task<IActionResult> Loans(CancellationToken ct)
        => Ok(await _capital.ListLoansAsync(ct));

    [HttpPost("loans")]
    public async Task<IActionResult> CreateLoan([FromBody] CreateLoan input, CancellationToken ct)
        => ApiResults.ToOk(await _capital.CreateLoanAsync(input, ct));

    [HttpGet("loans/{id:guid}/schedule")]
    public async Task<IActionResult> Schedule(Guid id, CancellationToken ct)
        => Ok(await _capital.ListScheduleAsync(id, ct));

    [HttpGet("loans/{id:guid}/repayments")]
    public async Task<IActionResult> Repayments(Guid id, CancellationToken ct)
        => Ok(await _capital.ListRepaymentsAsync(id, ct));

    /// <summary>
    /// Repay and pay-installment are separate routes with their own body types and service methods,
    /// both keyed by the loan id in the path.
    /// </summary>
    [HttpPost("loans/{id:guid}/repay")]
    public async Task<IActionResult> Repay(Guid id, [FromBody] RepayLoan input, CancellationToken ct)
        => ApiResults.ToOk(await _capital.RepayLoanAsync(id, input, ct));

    [HttpPost("loans/{id:guid}/pay-installment")]
    public async Task<IActionResult> PayInstallment(Guid id, [FromBody] PayInstallment input, CancellationToken ct)
        => ApiResults.ToOk(await _capital.PayInstallmentAsync(id, input, ct));
}
