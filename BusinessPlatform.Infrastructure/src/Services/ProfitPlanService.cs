/*
 * Resolves which branch a caller may plan for, checks that a month is inside the planning window,
 * deletes a month's profit target, and builds ranked suggestions from report data. DeleteAsync
 * first runs ScopeAsync, then reads today from BusinessClock and passes it to CheckMonth, so both
 * the branch check and the month check happen before any row is read or removed. SuggestionsAsync
 * reads three reports over one demand window, merges the product rows per product, and draws
 * several short ranked lists from them. KindOf and ParseWeekdays are static helpers that need no
 * database.
 */
using BusinessPlatform.Application.Branches;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Planning;
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Planning;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using AppDbContext = BusinessPlatform.Infrastructure.Persistence.AppDbContext;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// Profit planning: a month's target profit, kept per month as one row per branch with
/// &quot;All branches&quot; = no branch. A caller pinned to a branch is pinned to their own
/// branch however they ask. Months can be planned up to a year ahead and two years back.
/// </summary>
public sealed partial class ProfitPlanService(AppDbContext db, IBranchAccess branchAccess, IReportService reports)
    : IProfitPlanService
{
  private readonly AppDbContext _db = db;

  private const string SalesReturnsCode = "4100";

  // The last three months are the recent basis and six past months the history strip.
  private const int BasisMonths = 3;
  private const int HistoryMonths = 6;

  private const int ProfileDays = 84;
  // The demand window the suggestions read: the last ninety days of sales.
  private const int DemandDays = 90;

  public async Task<Result> DeleteAsync(DateOnly month, Guid? branchId, CancellationToken ct)
  {
    var scope = await ScopeAsync(branchId, ct);
    if (scope.IsFailure)
      return Result.Failure(scope.Error);
    // A null branch here means the all-branches row, and the target lookup below matches it as
    // such.
    var branch = scope.Value.BranchId;

    var (today, _) = await BusinessClock.TodayAsync(_db, ct);

    var check = CheckMonth(month, today);
    if (check is not null)
      return Result.Failure(check.Value);

    // Targets are stored against the first day of their month, so any day the caller passes is
    // mapped to that day.
    var first = new DateOnly(month.Year, month.Month, 1);
    var target = await _db.ProfitTargets
        .FirstOrDefaultAsync(t => t.Month == first && t.BranchId == branch, ct);
    if (target is null)
      return Result.Failure(Error.NotFound("There is no target for that month."));

    // A missing row fails as NotFound above, so removal only happens for an existing target in the
    // caller's scope.
    _db.ProfitTargets.Remove(target);
    await _db.SaveChangesAsync(ct);
    return Result.Success();
  }

  /// <summary>
  /// Maps an account to a numeric kind, checking the control type in order: Sales gives 0, the
  /// cash, inventory, receivable and payable controls give 5, Cogs gives 2, depreciation gives 4,
  /// and anything else, including a null control, falls through to 3.
  /// </summary>
  private static int KindOf(AccountType type, ControlAccountType? control)
  {
    if (control == ControlAccountType.Sales)
      return 0;
    if (control is ControlAccountType.CashAndBank or ControlAccountType.Inventory
        or ControlAccountType.AccountsReceivable or ControlAccountType.AccountsPayable)
      return 5;
    // Sales returns have no control type of their own in this chart; they are told apart by their
    // account code (SalesReturnsCode) where the accounts are read.
    if (control == ControlAccountType.Cogs)
      return 2;
    // Salaries, rent and utilities have no control type here either: their accounts count as fixed
    // where recurring expenses post to them.
    if (control is ControlAccountType.DepreciationExpense)
      return 4;
    return 3;
  }

  private async Task<List<PlanSuggestionDto>> SuggestionsAsync(DateOnly today, CancellationToken ct)
  {
    // The window starts 89 days before today, so it holds today plus 89 earlier days, 90 in all.
    var from = today.AddDays(-(DemandDays - 1));
    var products = await reports.ProductPerformanceAsync(from, today, ProductPerformanceSort.Profit, ct);
    var categories = await reports.CategoryPerformanceAsync(from, today, ct);
    var slow = await reports.SlowStockAsync(60, ct);

    // Rows are grouped by product and their sums are taken, so a product that appears on several
    // rows is counted once. PerDay spreads the quantity over the whole window: 180 units sold
    // gives 2 a day.
    var lines = products.Rows
        .Where(r => r.QtySold > 0)
        .GroupBy(r => r.ProductId)
        .Select(g => new
        {
          Id = g.Key,
          Name = g.First().Product,
          Qty = g.Sum(x => x.QtySold),
          Revenue = g.Sum(x => x.Revenue),
          Profit = g.Sum(x => x.Profit),
          Stock = g.Sum(x => x.StockQty),
        })
        .Select(x => new
        {
          x.Id,
          x.Name,
          x.Qty,
          x.Revenue,
          x.Profit,
          x.Stock,
          Margin = x.Revenue > 0
              ? Math.Round(x.Profit / x.Revenue * 100, 1, MidpointRounding.AwayFromZero)
              : (decimal?)null,
          PerDay = x.Qty / DemandDays,
        })
        .ToList();

    var suggestions = new List<PlanSuggestionDto>();

    // Push: the five most profitable products that are still in stock.
    foreach (var x in lines.Where(x => x.Profit > 0 && x.Stock > 0).OrderByDescending(x => x.Profit).Take(5))
      suggestions.Add(new PlanSuggestionDto("push", x.Id, null, x.Name, x.Revenue, x.Profit, x.Margin,
          x.Stock, DaysCover(x.Stock, x.PerDay), null, null, null));

    // Restock: profitable sellers with under 14 days of stock. The amount tops stock up to 30 days
    // of sales: at 2 a day with 20 on hand, cover is 10 days and the order is ceil(60 − 20) = 40.
    // Negative stock counts as zero.
    foreach (var x in lines
        .Where(x => x.Profit > 0 && x.PerDay > 0 && Math.Max(0, x.Stock) / x.PerDay < 14)
        .OrderByDescending(x => x.Profit)
        .Take(5))
      suggestions.Add(new PlanSuggestionDto("restock", x.Id, null, x.Name, x.Revenue, x.Profit, x.Margin,
          x.Stock, DaysCover(x.Stock, x.PerDay), Math.Ceiling(x.PerDay * 30 - Math.Max(0, x.Stock)), null, null));

    // Margin: DemandDays / 7m is about 12.86, so only products with at least 13 units sold (about
    // one a week) and some stock compete. A profit of 25 on revenue of 200 ranks as a 12.5 margin.
    foreach (var x in lines
        .Where(x => x.Qty >= DemandDays / 7m && x.Margin > 0 && x.Stock > 0)
        .OrderByDescending(x => x.Margin)
        .Take(3))
      suggestions.Add(new PlanSuggestionDto("margin", x.Id, null, x.Name, x.Revenue, x.Profit, x.Margin,
          x.Stock, DaysCover(x.Stock, x.PerDay), null, null, null));

    // Category and clear lines carry no product figures of their own; clear lines use zero revenue
    // and profit, and only stock held 60 days or more as the report returns it.
    foreach (var c in categories.Rows.Where(c => c.Profit > 0).OrderByDescending(c => c.Profit).Take(4))
      suggestions.Add(new PlanSuggestionDto("category", null, c.CategoryId, c.Category, c.Revenue, c.Profit,
          Math.Round(c.MarginPct, 1, MidpointRounding.AwayFromZero), null, null, null, c.StockValue,
          Math.Round(c.RevenueSharePct, 1, MidpointRounding.AwayFromZero)));

    foreach (var r in slow.Rows.Where(r => r.StockValue > 0).OrderByDescending(r => r.StockValue).Take(4))
      suggestions.Add(new PlanSuggestionDto("clear", r.ProductId, null, r.Product, 0m, 0m, null,
          r.QtyOnHand, null, null, r.StockValue, null));

    return suggestions;
  }

  private async Task<Result<(Guid? BranchId, string? Name)>> ScopeAsync(Guid? requested, CancellationToken ct)
  {
    var access = await branchAccess.GetAsync(ct);
    // A caller pinned to a branch may name no branch or their own. Any other branch is refused
    // rather than silently replaced.
    if (access.PinnedBranchId is { } pinned && requested is { } asked && asked != pinned)
      return Error.Forbidden("That branch's plan belongs to another branch.", null);

    // Once the request passes, the pinned branch wins, so a pinned caller who asks for no branch
    // still gets their own.
    var branch = access.PinnedBranchId ?? requested;
    string? name = null;
    if (branch is { } id)
    {
      name = await _db.Branches.AsNoTracking()
          .Where(x => x.Id == id)
          .Select(x => x.Name)
          .FirstOrDefaultAsync(ct);
      // The name is looked up only for a specific branch, and an unknown id fails before the scope
      // is applied.
      if (name is null)
        return Error.NotFound("That branch was not found.");
    }

    await branchAccess.UseScopeAsync(branch, ct);
    return Result.Success<(Guid? BranchId, string? Name)>((branch, name));
  }

  /// <summary>
  /// The check compares month starts, so the day is ignored. The current month plus 12 passes and
  /// plus 13 fails; minus 24 passes and minus 25 fails.
  /// </summary>
  private static Error? CheckMonth(DateOnly month, DateOnly today)
  {
    var first = new DateOnly(month.Year, month.Month, 1);
    var current = new DateOnly(today.Year, today.Month, 1);
    if (first > current.AddMonths(12))
      return Error.Validation("Plan up to a year ahead.");
    if (first < current.AddMonths(-24))
      return Error.Validation("Plans go back two years.");
    return null;
  }

  /// <summary>
  /// Parses a comma list of weekday numbers with 0 as Sunday. Blanks, non-numbers and values
  /// outside 0 to 6 are dropped, and repeats are kept once, so "1, 3,3,x,9" gives Monday and
  /// Wednesday.
  /// </summary>
  private static List<DayOfWeek> ParseWeekdays(string stored) =>
      stored.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
          .Select(p => int.TryParse(p, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : -1)
          .Where(n => n >= 0 && n <= 6)
          .Distinct()
          .Select(n => (DayOfWeek)n)
          .ToList();
}
