using BusinessPlatform.Api.Approvals;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Approvals;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Aegis.Security.Core.Abstractions;
using Microsoft.AspNetCore.Mvc;
using ITenantContext = BusinessPlatform.Domain.Common.ITenantContext;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Cash matching — the cashier's daily open/close.
/// The two cashier overrides resolve HERE, then travel as one <see cref="MatchAccess"/>:
/// everyone's-tills oversight is BORROWED from the accounting side (Payment.List /
/// Accounting.ViewAccounts), and may-open-a-match requires Payment.Create, withdrawn when
/// payment applications need approval and Approval.Decide isn't held.
/// </summary>
[ApiController]
[RequiresFeature("payments")]
public sealed class CashMatchController : TenantControllerBase
{
    private readonly ICashMatchService _match;
    private readonly IPermissionEvaluator _permissions;
    private readonly ICurrentUser _user;
    private readonly AppDbContext _db;
    private readonly ITenantContext _tenant;
    public CashMatchController(ICashMatchService match, IPermissionEvaluator permissions,
        ICurrentUser user, AppDbContext db, ITenantContext tenant)
    { _match = match; _permissions = permissions; _user = user; _db = db; _tenant = tenant; }

    /// <summary>
    /// The grants are resolved once per call and handed to the service as a MatchAccess, so the
    /// service never reads permissions itself.
    /// </summary>
    private async Task<MatchAccess> AccessAsync(CancellationToken ct)
    {
        // ONE merged grant set per request, resolved here so the service stays auth-free.
        // may-book is withdrawn when the approval policy covers the payment-application group
        // and Approval.Decide isn't held.
        var grants = await _permissions.GetEffectiveStringsAsync(_user.UserId, ct);
        // Either grant is enough to see everyone's tills; neither is a cash-match permission of
        // its own.
        var sees = grants.Contains("Payment.List") || grants.Contains("Accounting.ViewAccounts");
        // Booking starts from Payment.Create and can only be taken away below, never added.
        var mayBook = grants.Contains("Payment.Create");
        // The approval policy is loaded only when Payment.Create is held and Approval.Decide is
        // not, which saves a database read for most callers. Booking is withdrawn when the policy
        // covers the payment-application group.
        if (mayBook && !grants.Contains("Approval.Decide")
            && (await ApprovalPolicy.LoadAsync(_db, _tenant.BusinessId, ct)).Contains(ApprovalPolicy.GroupOf(ApprovalKind.PaymentApplication)))
            mayBook = false;
        return new MatchAccess(sees, mayBook);
    }

    /// <summary>Everyone's-tills grid (Payment.List / Accounting.ViewAccounts, borrowed) plus the
    /// caller's own open account-day, when one exists.</summary>
    [HttpGet("api/payments/cash-match")]
    public async Task<IActionResult> Overview(CancellationToken ct)
        => Ok(await _match.OverviewAsync(await AccessAsync(ct), ct));

    /// <summary>An account's day, for the given date or today.</summary>
    [HttpGet("api/payments/accounts/{accountId:guid}/day")]
    public async Task<IActionResult> Day(Guid accountId, [FromQuery] DateOnly? date, CancellationToken ct)
        => ApiResults.ToOk(await _match.DayAsync(accountId, date, await AccessAsync(ct), ct));

    /// <summary>One timeline drill-down, paged.</summary>
    [HttpGet("api/payments/accounts/{accountId:guid}/day/transactions")]
    public async Task<IActionResult> DayTransactions(
        Guid accountId, [FromQuery] string kind, [FromQuery] DateOnly? date,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default)
        => ApiResults.ToOk(await _match.DayTransactionsAsync(accountId, date, kind ?? "", page, pageSize, await AccessAsync(ct), ct));

    /// <summary>Past matches, paged.</summary>
    [HttpGet("api/payments/accounts/{accountId:guid}/matches")]
    public async Task<IActionResult> Matches(Guid accountId, [FromQuery] DateOnly? from, [FromQuery] DateOnly? to,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 20, CancellationToken ct = default)
        => ApiResults.ToOk(await _match.MatchesAsync(accountId, from, to, page, pageSize, await AccessAsync(ct), ct));

    /// <summary>One match with its detail.</summary>
    [HttpGet("api/payments/accounts/{accountId:guid}/matches/{matchId:guid}")]
    public async Task<IActionResult> Match(Guid accountId, Guid matchId, CancellationToken ct)
        => ApiResults.ToOk(await _match.MatchAsync(accountId, matchId, await AccessAsync(ct), ct));

    /// <summary>Close a day: returns the completed match.</summary>
    [HttpPost("api/payments/accounts/{accountId:guid}/matches")]
    public async Task<IActionResult> Record(Guid accountId, [FromBody] RecordCashMatch input, CancellationToken ct)
        => ApiResults.ToOk(await _match.RecordAsync(accountId, input, await AccessAsync(ct), ct));
}
