/*
 * Serves the tenant's read-only reports as GET endpoints under api/reports. Each action turns its
 * query string into arguments, fills omitted dates from LocalCalendar (mostly today or the month
 * start), and wraps the service's result in 200 OK. Almost every report goes to IReportService;
 * the lot board is the one exception. Whole-business statements first call WholeBusinessOnlyAsync,
 * which refuses branch-pinned callers before any report runs. Day-end, user summary, sales
 * performance and the transactions feed read the caller's effective permission strings to narrow
 * results or build a dashboard scope.
 */
using Aegis.Security.Core.Abstractions;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Api.Security;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Hr;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Mvc;

namespace BusinessPlatform.Api.Controllers;

/// <summary>Read-only reporting for the active tenant.</summary>
[ApiController]
[Route("api/reports")]
public sealed class ReportsController : TenantControllerBase
{
    /// <summary>
    /// Receives every report call except Lots, which goes to _lots.
    /// </summary>
    private readonly IReportService _reports;
    /// <summary>
    /// Yields the caller's effective permission strings; DayEndCoreAsync, SalesPerformance and
    /// ScopeAsync each check them for "Reports.View" or turn them into a dashboard scope.
    /// </summary>
    private readonly IPermissionEvaluator _permissions;
    /// <summary>
    /// Used only by Lots.
    /// </summary>
    private readonly BusinessPlatform.Application.Dashboard.ILotBoardService _lots;
    /// <summary>
    /// Its UserId is the key for the permission lookup, the "u:" seller key in DayEndCoreAsync and
    /// the employee lookup in SalesPerformance.
    /// </summary>
    private readonly BusinessPlatform.Domain.Common.ICurrentUser _user;
    /// <summary>
    /// Used only by SalesPerformance, to map the calling user to an employee id.
    /// </summary>
    private readonly BusinessPlatform.Application.Hr.IEmployeeService _employees;
    /// <summary>
    /// Read only by WholeBusinessOnlyAsync.
    /// </summary>
    private readonly BusinessPlatform.Application.Branches.IBranchAccess _branchAccess;

    /// <summary>
    /// A caller pinned to a branch is refused the whole-business statements — otherwise they
    /// could read the shop's whole trial balance, balance sheet or ledger through a back door.
    /// Returns null when the caller may proceed.
    /// </summary>
    private async Task<IActionResult?> WholeBusinessOnlyAsync(CancellationToken ct)
    {
        // The check runs before the report query, so a refused caller never triggers the
        // statement's work. Any non-null PinnedBranchId refuses the caller; a null one lets them
        // through.
        var branch = await _branchAccess.GetAsync(ct);
        return branch.PinnedBranchId is null
            ? null
            : ApiResults.Problem(BusinessPlatform.Application.Common.Error.Forbidden("এই হিসাব পুরো ব্যবসার — শুধু মালিক দেখতে পারেন। This statement covers the whole business; only the owner can open it."));
    }

    /// <summary>
    /// Each dependency is stored in its field and nothing else happens. The parameter order differs
    /// from the field order, which doesn't matter here because every parameter is assigned by name.
    /// </summary>
    public ReportsController(IReportService reports, IPermissionEvaluator permissions, BusinessPlatform.Domain.Common.ICurrentUser user, IEmployeeService employees, BusinessPlatform.Application.Dashboard.ILotBoardService lots, BusinessPlatform.Application.Branches.IBranchAccess branchAccess)
    { _branchAccess = branchAccess; _lots = lots; _reports = reports; _permissions = permissions; _user = user; _employees = employees; }

    /// <summary>
    /// The branch check has to stay ahead of the report call. Moving it after would run the
    /// whole-business query for a caller who is then refused.
    /// </summary>
    [RequiresFeature("report_trial_balance")]
    [HttpGet("trial-balance")]
    public async Task<IActionResult> TrialBalance([FromQuery] DateOnly? asOf = null, CancellationToken ct = default)
    {
        // A flat cross-branch view of every ledger account's balance — owner only.
        if (await WholeBusinessOnlyAsync(ct) is { } refusal) return refusal;
        // An omitted asOf gives the balance as of LocalCalendar's today.
        return Ok(await _reports.TrialBalanceAsync(asOf ?? Today, ct));
    }

    /// <summary>
    /// Both bounds default to today, so a bare request gives a one-day statement. The bounds reach
    /// the service in the order sent, with no swap or length cap as in DayEndCoreAsync.
    /// </summary>
    [RequiresFeature("report_profit_loss")]
    [HttpGet("profit-and-loss")]
    public async Task<IActionResult> ProfitAndLoss([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.ProfitAndLossAsync(from ?? Today, to ?? Today, ct));

    /// <summary>The shop's day — one call, everything the paper day-end report asks for. Paired
    /// with <c>GET /transactions-feed</c>, which supplies the transaction list.</summary>
    /// <remarks>Reachable without <c>Reports.View</c>: such a caller only sees their own figures.</remarks>
    [RequiresFeature("report_day_end")]
    [HttpGet("day-end")]
    [AnyMember("scopes itself to the caller's own figures without Reports.View")]
    public Task<IActionResult> DayEnd([FromQuery] string? period = null, [FromQuery] DateOnly? date = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, [FromQuery] string? seller = null, CancellationToken ct = default)
        => DayEndCoreAsync(period, date, from, to, seller, ct);

    /// <summary>
    /// One operator's personal day summary — the same figures as <c>day-end</c> (it IS that
    /// report, run on the calling operator's own work), shaped for the lighter mobile screen.
    /// </summary>
    [RequiresFeature("report_user_summary")]
    [HttpGet("user-summary")]
    [AnyMember("scopes itself to the caller's own figures without Reports.View")]
    public Task<IActionResult> UserSummary([FromQuery] string? period = null, [FromQuery] DateOnly? date = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, [FromQuery] string? seller = null, CancellationToken ct = default)
        => DayEndCoreAsync(period, date, from, to, seller, ct);

    /// <summary>
    /// DayEnd and UserSummary share this body, so identical queries on either route return
    /// identical payloads. The steps are: resolve a named period or a custom range, normalise and
    /// cap the range, choose the seller scope from the caller's permissions, run the report, then
    /// stamp the period metadata on the result.
    /// </summary>
    private async Task<IActionResult> DayEndCoreAsync(string? period, DateOnly? date, DateOnly? from, DateOnly? to, string? seller, CancellationToken ct)
    {
        // A named period such as "day" is computed around this anchor. It is the date query value,
        // or today when that is absent.
        var anchor = date ?? Today;
        // A null result marks an absent or unrecognised period name, and the request is then
        // treated as a custom range. Otherwise Item1 and Item2 are the period's bounds and Item3
        // the week-start value copied onto the report.
        var named = await _reports.PeriodAsync(period, anchor, ct);

        // A recognised period wins over an explicit range; an unrecognised one is a custom range.
        var lo = named?.Item1 ?? from ?? Today;
        // hi falls back to lo, not to today. A lone from, or no bounds at all, therefore gives a
        // single-day range: with neither bound, lo and hi are both today.
        var hi = named?.Item2 ?? to ?? lo;
        // A reversed custom range is accepted and swapped, not rejected. For example, from = the
        // 10th and to = the 3rd gives lo = 3rd and hi = 10th.
        if (hi < lo) (lo, hi) = (hi, lo);
        // The cap works on the DayNumber difference. A gap of exactly 1830 days passes and 1831
        // fails, which is slightly more than 5 × 365 to leave room for leap days.
        if (hi.DayNumber - lo.DayNumber > 1830)
            return ApiResults.Problem(Error.Validation("Pick a range of five years or less."));

        // The permissions are fetched once and used twice: for the Reports.View test, and for the
        // DashboardScope passed to DayEndAsync.
        var caller = await _permissions.GetEffectiveStringsAsync(_user.UserId, ct);
        // Without Reports.View the key becomes "u:" plus the caller's user id, the same shape
        // NormaliseSellerKey produces. The !org flag tells the service the view is restricted.
        // With Reports.View, a malformed seller value normalises to null.
        var org = caller.Contains("Reports.View");
        // Only a caller with Reports.View may pick a seller; anyone else is scoped to their own
        // figures, whatever seller they send.
        var sellerKey = org ? NormaliseSellerKey(seller) : $"u:{_user.UserId}";

        // The caller's dashboard scope applies to the headline figures.
        var report = await _reports.DayEndAsync(lo, hi, sellerKey, !org,
            BusinessPlatform.Application.Dashboard.DashboardScope.From(caller), ct);
        // The with-expression copies the service's record and overwrites three fields. A custom
        // range reports Period "custom" and anchors on lo; a named period echoes the requested
        // name and the anchor date. For a custom range the week-start value comes from a second
        // PeriodAsync call for "day" around lo. That call's result is dereferenced with `!`, so
        // "day" must always be recognised, or the `.Value` access throws.
        return Ok(report with { Period = named == null ? "custom" : period!, Anchor = named == null ? lo : anchor, WeekStartsOn = (named?.Item3
            ?? (await _reports.PeriodAsync("day", lo, ct))!.Value.Item3) });
    }

    /// <summary>"u:"/"e:" + guid, or null for any other shape.</summary>
    private static string? NormaliseSellerKey(string? seller)
    {
        // Null, empty, and two-character inputs such as "u:" return null, because a guid must
        // follow the prefix.
        if (seller is not { Length: > 2 } s) return null;
        // The prefix check is case-sensitive, so "U:" or "E:" returns null. Guid.TryParse accepts
        // several textual forms, with or without hyphens or braces, and the interpolation re-emits
        // the guid in its default hyphenated lowercase form. Two spellings of one id therefore
        // produce the same key.
        return (s[0] == 'u' || s[0] == 'e') && s[1] == ':' && Guid.TryParse(s.AsSpan(2), out var id)
            ? $"{s[0]}:{id}"
            : null;
    }

    /// <summary>
    /// Covers a single day, today unless date is given.
    /// </summary>
    [RequiresFeature("report_daybook")]
    [HttpGet("daybook")]
    public async Task<IActionResult> Daybook([FromQuery] DateOnly? date = null, CancellationToken ct = default)
        => Ok(await _reports.DaybookAsync(date ?? Today, ct));

    /// <summary>
    /// Without from, the register reaches back ten years from today, so a plain search spans nearly
    /// all history. status defaults to All.
    /// </summary>
    [RequiresFeature("report_warranty")]
    [HttpGet("warranty")]
    public async Task<IActionResult> Warranty([FromQuery] string? search = null, [FromQuery] WarrantyStatusFilter status = WarrantyStatusFilter.All,
        [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.WarrantyRegisterAsync(search, status, from ?? Today.AddYears(-10), to ?? Today, ct));

    /// <summary>
    /// Both bounds default to today.
    /// </summary>
    [RequiresFeature("report_sales_channel")]
    [HttpGet("sales-channel")]
    public async Task<IActionResult> SalesByChannel([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.SalesByChannelAsync(from ?? Today, to ?? Today, ct));

    /// <summary>
    /// Assets and Liabilities share AssetsLiabilitiesAsync; true selects assets. Both sit behind
    /// the whole-business check.
    /// </summary>
    [RequiresFeature("report_assets")]
    [HttpGet("assets")]
    public async Task<IActionResult> Assets([FromQuery] DateOnly? asOf = null, CancellationToken ct = default)
    {
        if (await WholeBusinessOnlyAsync(ct) is { } refusal) return refusal;
        return Ok(await _reports.AssetsLiabilitiesAsync(true, asOf ?? Today, ct));
    }

    /// <summary>
    /// The false flag selects the liabilities side of the same service method.
    /// </summary>
    [RequiresFeature("report_liabilities")]
    [HttpGet("liabilities")]
    public async Task<IActionResult> Liabilities([FromQuery] DateOnly? asOf = null, CancellationToken ct = default)
    {
        if (await WholeBusinessOnlyAsync(ct) is { } refusal) return refusal;
        return Ok(await _reports.AssetsLiabilitiesAsync(false, asOf ?? Today, ct));
    }

    /// <summary>
    /// Defaults to month-to-date: from the month start to today.
    /// </summary>
    [RequiresFeature("report_commission")]
    [HttpGet("commission")]
    public async Task<IActionResult> Commission([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.CommissionReportAsync(from ?? MonthStart, to ?? Today, ct));

    /// <summary>
    /// Shares the report_commission feature with Commission. page and pageSize go to the service
    /// unchecked, and referrerId, when set, narrows the result to one referrer.
    /// </summary>
    [RequiresFeature("report_commission")]
    [HttpGet("referral-commission")]
    public async Task<IActionResult> ReferralCommission([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        [FromQuery] Guid? referrerId = null, [FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default)
        => Ok(await _reports.ReferralCommissionAsync(from ?? MonthStart, to ?? Today, referrerId, page, pageSize, ct));

    /// <summary>
    /// Month-to-date by default, like the other staff-facing reports.
    /// </summary>
    [RequiresFeature("report_payroll")]
    [HttpGet("payroll")]
    public async Task<IActionResult> Payroll([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.PayrollReportAsync(from ?? MonthStart, to ?? Today, ct));

    /// <summary>
    /// The caller's own figures are chosen by employee id, unlike DayEndCoreAsync, which keys on
    /// the user id.
    /// </summary>
    [RequiresFeature("report_sales_performance")]
    [HttpGet("sales-performance")]
    [AnyMember("scopes itself to the caller's own figures without Reports.View")]
    public async Task<IActionResult> SalesPerformance([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        [FromQuery] Guid? employeeId = null, CancellationToken ct = default)
    {
        // A seller may only ask for themselves: without Reports.View the filter collapses to the
        // caller's own employee record and the report is marked restricted.
        var caller = await _permissions.GetEffectiveStringsAsync(_user.UserId, ct);
        // This is the same Reports.View test used by DayEndCoreAsync.
        var seesTeam = caller.Contains("Reports.View");
        // With Reports.View, employeeId goes through as sent, including null. Without it, the
        // caller's own employee id replaces it, whatever was sent.
        var scoped = seesTeam
            ? employeeId
            : await _employees.FindEmployeeIdForUserAsync(_user.UserId, ct);
        // restricted is true exactly when the caller lacks Reports.View, so the service knows the
        // figures were narrowed.
        return Ok(await _reports.SalesPerformanceAsync(from ?? MonthStart, to ?? Today, scoped, restricted: !seesTeam, ct));
    }

    /// <summary>
    /// Sales and TaxSales share SalesReportAsync; false here and true in TaxSales select the tax
    /// view.
    /// </summary>
    [RequiresFeature("report_sales")]
    [HttpGet("sales")]
    public async Task<IActionResult> Sales([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.SalesReportAsync(from ?? Today, to ?? Today, false, ct));

    /// <summary>
    /// Purchases and TaxPurchases share PurchaseReportAsync in the same way.
    /// </summary>
    [RequiresFeature("report_purchases")]
    [HttpGet("purchases")]
    public async Task<IActionResult> Purchases([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.PurchaseReportAsync(from ?? Today, to ?? Today, false, ct));

    /// <summary>
    /// The same sales report with the tax flag set.
    /// </summary>
    [RequiresFeature("report_tax_sales")]
    [HttpGet("tax-sales")]
    public async Task<IActionResult> TaxSales([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.SalesReportAsync(from ?? Today, to ?? Today, true, ct));

    /// <summary>
    /// The same purchase report with the tax flag set.
    /// </summary>
    [RequiresFeature("report_tax_purchases")]
    [HttpGet("tax-purchases")]
    public async Task<IActionResult> TaxPurchases([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.PurchaseReportAsync(from ?? Today, to ?? Today, true, ct));

    /// <summary>
    /// ReturnRegisterAsync serves both return registers; true selects sales returns.
    /// </summary>
    [RequiresFeature("report_sales_return")]
    [HttpGet("sales-returns")]
    public async Task<IActionResult> SalesReturns([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.ReturnRegisterAsync(true, from ?? Today, to ?? Today, ct));

    /// <summary>
    /// false selects purchase returns.
    /// </summary>
    [RequiresFeature("report_purchase_return")]
    [HttpGet("purchase-returns")]
    public async Task<IActionResult> PurchaseReturns([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.ReturnRegisterAsync(false, from ?? Today, to ?? Today, ct));

    /// <summary>
    /// Every transaction recorded over a window; an omitted bound defaults to today.
    /// </summary>
    [RequiresFeature("report_all_transactions")]
    [HttpGet("transactions")]
    public async Task<IActionResult> Transactions([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.AllTransactionsAsync(from ?? Today, to ?? Today, ct));

    /// <summary>
    /// The same window's activity through the transaction feed, optionally for one account,
    /// limited to the caller's dashboard scope.
    /// </summary>
    [HttpGet("transactions-feed")]
    [AnyMember("scopes itself to the caller's own figures without Reports.View")]
    public async Task<IActionResult> TransactionsFeed([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, [FromQuery] Guid? accountId = null, CancellationToken ct = default)
    {
        // Without Reports.View the scope still limits what the feed shows, which is why any member
        // may call this endpoint.
        var scope = await ScopeAsync(ct);
        // accountId is optional; null leaves the feed unfiltered by account.
        return Ok(await _reports.TransactionsFeedAsync(from ?? Today, to ?? Today, accountId, scope, ct));
    }

    /// <summary>
    /// This fetches the permissions and builds the scope in one step. DayEndCoreAsync builds the
    /// same scope inline from strings it already holds, which avoids a second fetch.
    /// </summary>
    private async Task<BusinessPlatform.Application.Dashboard.DashboardScope> ScopeAsync(CancellationToken ct)
        => BusinessPlatform.Application.Dashboard.DashboardScope.From(await _permissions.GetEffectiveStringsAsync(_user.UserId, ct));

    /// <summary>
    /// The per-document read: every document related to one bill.
    /// </summary>
    [HttpGet("related")]
    public async Task<IActionResult> Related([FromQuery] string docType, [FromQuery] Guid id, CancellationToken ct = default)
        => Ok(await _reports.RelatedDocumentsAsync(docType, id, ct));

    /// <summary>
    /// Takes no parameters or dates.
    /// </summary>
    [RequiresFeature("report_item_list")]
    [HttpGet("item-list")]
    public async Task<IActionResult> ItemList(CancellationToken ct = default)
        => Ok(await _reports.ItemListAsync(ct));

    /// <summary>
    /// Carries no feature attribute, unlike most actions here. Both bounds default to today.
    /// </summary>
    [HttpGet("income-expense")]
    public async Task<IActionResult> IncomeExpense([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.IncomeExpenseAsync(from ?? Today, to ?? Today, ct));

    /// <summary>
    /// Both bounds default to today.
    /// </summary>
    [RequiresFeature("report_loyalty")]
    [HttpGet("loyalty")]
    public async Task<IActionResult> Loyalty([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.LoyaltyReportAsync(from ?? Today, to ?? Today, ct));

    /// <summary>
    /// CategorySummaryAsync serves both category reports; true selects expenses.
    /// </summary>
    [RequiresFeature("report_expense_categories")]
    [HttpGet("expense-categories")]
    public async Task<IActionResult> ExpenseCategories([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.CategorySummaryAsync(true, from ?? Today, to ?? Today, ct));

    /// <summary>
    /// false selects income categories.
    /// </summary>
    [RequiresFeature("report_income_categories")]
    [HttpGet("income-categories")]
    public async Task<IActionResult> IncomeCategories([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.CategorySummaryAsync(false, from ?? Today, to ?? Today, ct));

    /// <summary>
    /// Both bounds default to today.
    /// </summary>
    [RequiresFeature("report_discount")]
    [HttpGet("discount")]
    public async Task<IActionResult> Discount([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.DiscountReportAsync(from ?? Today, to ?? Today, ct));

    /// <summary>
    /// Cash in hand and bank statement share AccountStatementAsync; asset: true selects cash. The
    /// named argument lets ct be passed positionally before the optional accountId.
    /// </summary>
    [RequiresFeature("report_cash_in_hand")]
    [HttpGet("cash-in-hand")]
    public async Task<IActionResult> CashInHand([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, [FromQuery] Guid? accountId = null, CancellationToken ct = default)
        => Ok(await _reports.AccountStatementAsync(asset: true, from ?? Today, to ?? Today, ct, accountId));

    /// <summary>
    /// asset: false selects bank accounts; accountId narrows to one account.
    /// </summary>
    [RequiresFeature("report_bank_statement")]
    [HttpGet("bank-statement")]
    public async Task<IActionResult> BankStatement([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, [FromQuery] Guid? accountId = null, CancellationToken ct = default)
        => Ok(await _reports.AccountStatementAsync(asset: false, from ?? Today, to ?? Today, ct, accountId));

    /// <summary>
    /// includeNeverStocked is passed after ct as the service's trailing argument and defaults to
    /// false.
    /// </summary>
    [HttpGet("stock-summary")]
    public async Task<IActionResult> StockSummary([FromQuery] Guid? warehouseId = null, [FromQuery] bool includeNeverStocked = false, CancellationToken ct = default)
        => Ok(await _reports.StockSummaryAsync(warehouseId, ct, includeNeverStocked));

    /// <summary>
    /// A null productId is passed as-is.
    /// </summary>
    [HttpGet("stock-locations")]
    public async Task<IActionResult> StockLocations([FromQuery] Guid? productId = null, CancellationToken ct = default)
        => Ok(await _reports.StockLocationsAsync(productId, ct));

    /// <summary>
    /// A null warehouseId is passed as-is.
    /// </summary>
    [RequiresFeature("report_stock_by_location")]
    [HttpGet("stock-by-location")]
    public async Task<IActionResult> StockByLocation([FromQuery] Guid? warehouseId = null, CancellationToken ct = default)
        => Ok(await _reports.StockByLocationAsync(warehouseId, ct));

    /// <summary>
    /// Unlike most date-range reports, null from and to are passed through, not defaulted. The raw
    /// page and pageSize are wrapped in a PageRequest.
    /// </summary>
    [HttpGet("stock-movements")]
    public async Task<IActionResult> StockMovements([FromQuery] Guid? productId = null, [FromQuery] Guid? warehouseId = null,
        [FromQuery] StockMovementType? type = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        [FromQuery] int page = 1, [FromQuery] int pageSize = 25, CancellationToken ct = default)
        => Ok(await _reports.StockMovementsAsync(productId, warehouseId, type, from, to, new PageRequest(page, pageSize), ct));

    /// <summary>
    /// This is the cursor-paged twin of stock-movements, with a larger default page of 200.
    /// </summary>
    [HttpGet("stock-movements/feed")]
    public async Task<IActionResult> StockHistory([FromQuery] Guid? productId = null, [FromQuery] Guid? warehouseId = null,
        [FromQuery] StockMovementType? type = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        [FromQuery] string? cursor = null, [FromQuery] int pageSize = 200, [FromQuery] Guid? byUserId = null, CancellationToken ct = default)
    {
        // Only the cursor's shape is checked here; the parsed values are discarded and the raw
        // string goes to the service. A malformed cursor returns a plain 400 with an error object,
        // not the ApiResults problem shape used elsewhere in this controller.
        if (cursor != null && !StockHistoryCursor.TryParse(cursor, out _, out _))
            return BadRequest(new { error = "Invalid cursor." });

        // Without from, the window starts at the month start.
        var lo = from ?? LocalCalendar.MonthStart;
        // Without to, the window ends today, unless from lies after today; then hi = lo and the
        // window is that single day.
        var hi = to ?? (LocalCalendar.Today < lo ? lo : LocalCalendar.Today);
        // Only an explicit to earlier than from can trigger this swap.
        if (hi < lo) (lo, hi) = (hi, lo);

        // byUserId narrows the feed to the movements one user recorded.
        return Ok(await _reports.StockHistoryAsync(productId, warehouseId, type, lo, hi, cursor, pageSize, ct, byUserId));
    }

    /// <summary>
    /// Only a past asOf is honoured. A date of today or later, or no date, becomes today; for
    /// example, asOf = tomorrow ages as of today.
    /// </summary>
    [HttpGet("ageing")]
    public async Task<IActionResult> Ageing([FromQuery] bool receivables = true, [FromQuery] DateOnly? asOf = null, CancellationToken ct = default)
        => Ok(await _reports.AgeingAsync(receivables, asOf is { } a && a < Today ? a : Today, ct));

    // --- slow-moving stock ------------------------------------------------

    [RequiresFeature("report_slow_stock")]
    [HttpGet("slow-stock")]
    public async Task<IActionResult> SlowStock([FromQuery] int days = 60, CancellationToken ct = default)
        => Ok(await _reports.SlowStockAsync(days, ct));

    /// <summary>
    /// The default window is 90 days inclusive: today minus 89 days through today.
    /// </summary>
    [RequiresFeature("report_peak_hours")]
    [HttpGet("peak-hours")]
    public async Task<IActionResult> PeakHours([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.PeakHoursAsync(from ?? Today.AddDays(-89), to ?? Today, ct));

    /// <summary>
    /// The only action served by the lot board service. The default window is 30 days inclusive,
    /// and the service is always given a fixed 500 as its third argument.
    /// </summary>
    [RequiresFeature("report_lots")]
    [HttpGet("lots")]
    public async Task<IActionResult> Lots([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _lots.GetAsync(from ?? Today.AddDays(-29), to ?? Today, 500, ct));

    // --- expiry ------------------------------------------------------------

    [RequiresFeature("report_expiry")]
    [HttpGet("expiry")]
    public async Task<IActionResult> Expiry([FromQuery] int? days = null, [FromQuery] Guid? warehouseId = null, CancellationToken ct = default)
        => Ok(await _reports.ExpiryAsync(days, warehouseId, ct));

    /// <summary>
    /// Month-to-date by default; sortBy defaults to Profit.
    /// </summary>
    [RequiresFeature("report_product_performance")]
    [HttpGet("product-performance")]
    public async Task<IActionResult> ProductPerformance([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null,
        [FromQuery] ProductPerformanceSort sortBy = ProductPerformanceSort.Profit, CancellationToken ct = default)
        => Ok(await _reports.ProductPerformanceAsync(from ?? MonthStart, to ?? Today, sortBy, ct));

    /// <summary>
    /// A null analysis from the service becomes a not-found problem, not a 200 with an empty body.
    /// months defaults to 6.
    /// </summary>
    [RequiresFeature("report_product_performance")]
    [HttpGet("product-analysis")]
    public async Task<IActionResult> ProductAnalysis([FromQuery] Guid productId, [FromQuery] int months = 6, CancellationToken ct = default)
        => await _reports.ProductAnalysisAsync(productId, months, ct) is { } analysis
            ? Ok(analysis)
            : ApiResults.Problem(Error.NotFound("Product not found."));

    /// <summary>
    /// Month-to-date by default.
    /// </summary>
    [RequiresFeature("report_category_performance")]
    [HttpGet("category-performance")]
    public async Task<IActionResult> CategoryPerformance([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.CategoryPerformanceAsync(from ?? MonthStart, to ?? Today, ct));

    /// <summary>
    /// Month-to-date by default.
    /// </summary>
    [RequiresFeature("report_branch_performance")]
    [HttpGet("branch-performance")]
    public async Task<IActionResult> BranchPerformance([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.BranchPerformanceAsync(from ?? MonthStart, to ?? Today, ct));

    /// <summary>
    /// Month-to-date by default.
    /// </summary>
    [RequiresFeature("report_counter_shifts")]
    [HttpGet("counter-shifts")]
    public async Task<IActionResult> CounterShifts([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.CounterShiftsAsync(from ?? MonthStart, to ?? Today, ct));

    /// <summary>
    /// Month-to-date by default.
    /// </summary>
    [RequiresFeature("report_online_store")]
    [HttpGet("online-store")]
    public async Task<IActionResult> OnlineStore([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.OnlineStoreAsync(from ?? MonthStart, to ?? Today, ct));

    /// <summary>
    /// Month-to-date by default.
    /// </summary>
    [RequiresFeature("report_emi")]
    [HttpGet("emi")]
    public async Task<IActionResult> Emi([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.EmiAsync(from ?? MonthStart, to ?? Today, ct));

    /// <summary>
    /// customers = true ranks customers; false ranks the other party kind the service supports.
    /// </summary>
    [RequiresFeature("report_top_parties")]
    [HttpGet("top-parties")]
    public async Task<IActionResult> TopParties([FromQuery] bool customers = true, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
        => Ok(await _reports.TopPartiesAsync(customers, from ?? MonthStart, to ?? Today, ct));

    /// <summary>
    /// Party balances for the form screens' live readout. Reachable without a subscription.
    /// </summary>
    [RequiresFeature("report_party_statement")]
    [AllowWithoutSubscription]
    [HttpGet("party-balances")]
    public async Task<IActionResult> PartyBalances(CancellationToken ct = default)
        => Ok(await _reports.PartyBalancesAsync(ct));

    /// <summary>
    /// Year-to-date by default, from 1 January of the current year. activeOnly defaults to true,
    /// and a null kind is passed as-is.
    /// </summary>
    [RequiresFeature("report_party_statement")]
    [HttpGet("party-summary")]
    public async Task<IActionResult> PartySummary([FromQuery] PartyKind? kind = null, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, [FromQuery] bool activeOnly = true, CancellationToken ct = default)
        => Ok(await _reports.PartySummaryAsync(kind, from ?? new DateOnly(Today.Year, 1, 1), to ?? Today, activeOnly, ct));

    /// <summary>The counterparty's own statement and balance.</summary>
    /// <remarks>
    /// No feature gate and reachable without a subscription. A requested row cap is clamped to
    /// 20,000; a missing or non-positive one leaves the statement uncapped by the caller.
    /// </remarks>
    [AllowWithoutSubscription]
    [HttpGet("party-statement")]
    public async Task<IActionResult> PartyStatement([FromQuery] Guid partyId, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, [FromQuery] int? maxRows = null, CancellationToken ct = default)
        => Ok(await _reports.PartyStatementAsync(partyId, from ?? new DateOnly(Today.Year, 1, 1), to ?? Today, ct,
            maxRows is not > 0 ? null : Math.Min(maxRows.Value, 20000)));

    /// <summary>
    /// Behind the whole-business check; as of today by default.
    /// </summary>
    [RequiresFeature("report_balance_sheet")]
    [HttpGet("balance-sheet")]
    public async Task<IActionResult> BalanceSheet([FromQuery] DateOnly? asOf = null, CancellationToken ct = default)
    {
        if (await WholeBusinessOnlyAsync(ct) is { } refusal) return refusal;
        return Ok(await _reports.BalanceSheetAsync(asOf ?? Today, ct));
    }

    /// <summary>
    /// The branch check runs before the account lookup, so a pinned caller gets the refusal even
    /// for an unknown accountId. A null ledger becomes a not-found problem. Year-to-date by
    /// default.
    /// </summary>
    [RequiresFeature("report_general_ledger")]
    [HttpGet("general-ledger")]
    public async Task<IActionResult> GeneralLedger([FromQuery] Guid accountId, [FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
    {
        if (await WholeBusinessOnlyAsync(ct) is { } refusal) return refusal;
        return await _reports.GeneralLedgerAsync(accountId, from ?? new DateOnly(Today.Year, 1, 1), to ?? Today, ct) is { } ledger
            ? Ok(ledger)
            : ApiResults.Problem(Error.NotFound("Account not found."));
    }

    /// <summary>
    /// The default start is the first of the current month, built inline from Today instead of
    /// using MonthStart.
    /// </summary>
    [RequiresFeature("report_vat_return")]
    [HttpGet("vat-return")]
    public async Task<IActionResult> VatReturn([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
    {
        if (await WholeBusinessOnlyAsync(ct) is { } refusal) return refusal;
        return Ok(await _reports.VatReturnAsync(from ?? new DateOnly(Today.Year, Today.Month, 1), to ?? Today, ct));
    }

    /// <summary>
    /// Same defaults as VatReturn: the first of the current month through today.
    /// </summary>
    [RequiresFeature("report_cash_flow")]
    [HttpGet("cash-flow")]
    public async Task<IActionResult> CashFlow([FromQuery] DateOnly? from = null, [FromQuery] DateOnly? to = null, CancellationToken ct = default)
    {
        if (await WholeBusinessOnlyAsync(ct) is { } refusal) return refusal;
        return Ok(await _reports.CashFlowAsync(from ?? new DateOnly(Today.Year, Today.Month, 1), to ?? Today, ct));
    }

    /// <summary>
    /// Takes no parameters and carries no feature attribute.
    /// </summary>
    [HttpGet("sales-forecast")]
    public async Task<IActionResult> SalesForecast(CancellationToken ct = default)
        => Ok(await _reports.SalesForecastAsync(ct));

    /// <summary>
    /// Every default date in this controller comes from LocalCalendar, through this property or
    /// MonthStart, or directly as in StockHistory.
    /// </summary>
    private static DateOnly Today => LocalCalendar.Today;
    /// <summary>
    /// The default start for the month-to-date reports.
    /// </summary>
    private static DateOnly MonthStart => LocalCalendar.MonthStart;
}
