using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Dashboard;
using BusinessPlatform.Domain.Common;
using Aegis.Security.Core.Abstractions;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// The home page. Each endpoint checks its own section of the caller's permission scope
/// (<see cref="DashboardScope"/>) and answers Forbidden when that section is missing. The
/// policy attribute admits any member; each action resolves its own section.
/// </summary>
[ApiController, Route("api/dashboard")]
public sealed class DashboardController : TenantControllerBase
{
    /// <summary>
    /// All five dependencies are request-scoped inputs to the scope and figure lookups; the
    /// controller keeps no state between calls.
    /// </summary>
    private readonly IDashboardService _dashboard;
    private readonly ILotBoardService _lots;
    private readonly IPermissionEvaluator _permissions;
    private readonly ICurrentUser _user;
    private readonly IBranchAccess _branch;

    public DashboardController(
        IDashboardService dashboard,
        ILotBoardService lots,
        IPermissionEvaluator permissions,
        ICurrentUser user,
        IBranchAccess branch)
    {
        _dashboard = dashboard;
        _lots = lots;
        _permissions = permissions;
        _user = user;
        _branch = branch;
    }

    // GET /api/dashboard/summary?from=&to=&asOf= — the numbers over a window. `asOf` is the
    // business day that counts as today. An end after today is cut to today; a start after
    // the end is moved to the end; the window is capped at 400 days.
    [HttpGet("summary"), AnyMember("scopes itself per section (DashboardScope)")]
    public async Task<IActionResult> Summary(
        [FromQuery] DateOnly? asOf = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        CancellationToken ct = default)
    {
        // The scope is resolved before any date handling, so a caller without the section is
        // refused without touching figures.
        var scope = await ScopeAsync(ct);
        // An explicit asOf replaces the server's calendar day, and every later clamp measures
        // against it.
        var today = asOf ?? LocalCalendar.Today;
        // A missing `to`, or one after today, becomes today. With today as day 100, to=105 gives
        // through=100.
        var through = to is { } t && t <= today ? t : today;
        // With no `from`, the window opens on the first of through's month, so a mid-month call
        // covers month-to-date.
        var start = from ?? new DateOnly(through.Year, through.Month, 1);
        // A reversed window collapses to the single day `through` rather than failing.
        if (start > through) start = through;
        // DayNumber difference 400 means 401 days inclusive. A start 450 days back is pulled
        // forward to 400 days before through.
        if (through.DayNumber - start.DayNumber > 400)
            start = through.AddDays(-400);
        // Today travels separately from the period because the window may end before today; the
        // scope goes along so the service can drop sections.
        var result = await _dashboard.SummaryAsync(new DashboardPeriod(start, through), today, scope, ct);
        return Ok(result);
    }

    // GET /api/dashboard/cashflow?range=7d|15d|month|year — money in and money out.
    [HttpGet("cashflow"), AnyMember("scopes itself per section (DashboardScope)")]
    public async Task<IActionResult> Cashflow(
        [FromQuery] string range = "7d", [FromQuery] DateOnly? asOf = null, CancellationToken ct = default)
    {
        var scope = await ScopeAsync(ct);
        if (!scope.Cash) return ApiResults.Problem(Error.Forbidden("You don't have access to cash and bank figures."));
        // The match is case-insensitive. A null, empty or unknown range falls back to seven days
        // instead of a 400.
        var parsed = range?.ToLowerInvariant() switch
        {
            "15d" => CashflowRange.Days15,
            "month" => CashflowRange.Month,
            "year" => CashflowRange.Year,
            _ => CashflowRange.Days7,
        };
        // Unlike the summary, the range is only a named size; the service derives the actual dates
        // from the day passed here.
        var result = await _dashboard.CashflowAsync(parsed, asOf ?? LocalCalendar.Today, ct);
        return Ok(result);
    }

    // GET /api/dashboard/lots?days=7 — the lot board over the last `days` calendar days
    // (1 to 31), ending today.
    [HttpGet("lots"), AnyMember("profit scope checked below (DashboardScope.Profit)")]
    public async Task<IActionResult> Lots([FromQuery] int days = 7, CancellationToken ct = default)
    {
        var scope = await ScopeAsync(ct);
        if (!scope.Profit) return ApiResults.Problem(Error.Forbidden("You don't have access to profit figures."));
        var today = LocalCalendar.Today;
        // Out-of-range values are clamped, not rejected: 0 or negative gives 1 (today only), 100
        // gives 31.
        var span = System.Math.Clamp(days, 1, 31);
        // The window includes today, so days=7 runs from six days ago through today.
        var from = today.AddDays(-(span - 1));
        var board = await _lots.GetAsync(from, today, ct);
        return Ok(board);
    }

    // GET /api/dashboard/month-compare — this calendar month against earlier ones. Needs sales,
    // expenses and profit together: missing any one stops the whole card.
    [HttpGet("month-compare"), AnyMember("profit scope checked below (DashboardScope.Profit)")]
    public async Task<IActionResult> MonthCompare(CancellationToken ct = default)
    {
        var scope = await ScopeAsync(ct);
        // All three sections are required, so a caller with profit but no expenses is still
        // refused.
        if (!scope.Profit || !scope.Sales || !scope.Expenses)
            return ApiResults.Problem(Error.Forbidden("You don't have access to profit figures."));
        var result = await _dashboard.MonthCompareAsync(LocalCalendar.Today, ct);
        return Ok(result);
    }

    // GET /api/dashboard/pay-week — what the shop owes suppliers this week. Whether cash
    // figures are included follows the caller's cash scope.
    [HttpGet("pay-week"), AnyMember("payables scope checked below (DashboardScope.Payables)")]
    public async Task<IActionResult> PayWeek(CancellationToken ct = default)
    {
        var scope = await ScopeAsync(ct);
        if (!scope.Payables) return ApiResults.Problem(Error.Forbidden("You don't have access to what the shop owes suppliers."));
        // The cash flag goes to the service, so a payables-only caller gets the card without the
        // cash part instead of a refusal.
        var result = await _dashboard.PayThisWeekAsync(LocalCalendar.Today, scope.Cash, ct);
        return Ok(result);
    }

    // GET /api/dashboard/received-week — money that came in this week.
    [HttpGet("received-week"), AnyMember("receivables scope checked below (DashboardScope.Receivables)")]
    public async Task<IActionResult> ReceivedWeek(CancellationToken ct = default)
    {
        var scope = await ScopeAsync(ct);
        if (!scope.Receivables) return ApiResults.Problem(Error.Forbidden("You don't have access to customer money."));
        var result = await _dashboard.ReceivedThisWeekAsync(LocalCalendar.Today, ct);
        return Ok(result);
    }

    // GET /api/dashboard/staff-watch?from=&to= — figures per staff member over the window
    // (defaults to the current month).
    [HttpGet("staff-watch"), AnyMember("profit + sales scope checked below (DashboardScope)")]
    public async Task<IActionResult> StaffWatch(
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
    {
        var scope = await ScopeAsync(ct);
        if (!scope.Profit || !scope.Sales) return ApiResults.Problem(Error.Forbidden("You don't have access to staff figures."));
        var today = LocalCalendar.Today;
        // Same window rules as Summary, but there is no asOf here; today is always the server's
        // calendar day.
        var through = to is { } t && t <= today ? t : today;
        var start = from ?? new DateOnly(through.Year, through.Month, 1);
        if (start > through) start = through;
        if (through.DayNumber - start.DayNumber > 400)
            start = through.AddDays(-400);
        // Cash scope is passed through, so the list can include or omit cash columns per caller.
        var result = await _dashboard.StaffWatchAsync(new DashboardPeriod(start, through), scope.Cash, ct);
        return Ok(result);
    }

    // GET /api/dashboard/staff-watch/{userId}?from=&to= — one person's panel; the same
    // window and scope as the StaffWatch list. Needs profit AND sales.
    [HttpGet("staff-watch/{userId:guid}"), AnyMember("profit + sales scope checked below (DashboardScope)")]
    public async Task<IActionResult> StaffWatchDetail(
        Guid userId, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        CancellationToken ct = default)
    {
        var scope = await ScopeAsync(ct);
        if (!scope.Profit || !scope.Sales) return ApiResults.Problem(Error.Forbidden("You don't have access to staff figures."));
        var today = LocalCalendar.Today;
        // The window is built exactly as in StaffWatch, so a detail panel opened from the list
        // covers the same days.
        var through = to is { } t && t <= today ? t : today;
        var start = from ?? new DateOnly(through.Year, through.Month, 1);
        if (start > through) start = through;
        if (through.DayNumber - start.DayNumber > 400)
            start = through.AddDays(-400);
        var result = await _dashboard.StaffWatchDetailAsync(new DashboardPeriod(start, through), userId, ct);
        return Ok(result);
    }

    // GET /api/dashboard/cost-up — purchase-price rises. Needs profit.
    [HttpGet("cost-up"), AnyMember("profit scope checked below (DashboardScope.Profit)")]
    public async Task<IActionResult> CostUp(CancellationToken ct = default)
    {
        var scope = await ScopeAsync(ct);
        if (!scope.Profit) return ApiResults.Problem(Error.Forbidden("You don't have access to profit figures."));
        var result = await _dashboard.CostUpAsync(LocalCalendar.Today, ct);
        return Ok(result);
    }

    // The caller's section scope, the single scope source for this controller. A van seller
    // gets no dashboard sections.
    private async Task<DashboardScope> ScopeAsync(CancellationToken ct) =>
        (await _branch.GetAsync(ct)).IsVanSeller
            ? new DashboardScope(false, false, false, false, false, false, false, false, true)
            : DashboardScope.From(await _permissions.GetEffectiveStringsAsync(_user.UserId, ct));
}
