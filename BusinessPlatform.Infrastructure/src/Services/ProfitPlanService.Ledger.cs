using BusinessPlatform.Application.Planning;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The books read by day: every posted journal line on an income or expense account, sorted by
/// <see cref="KindOf"/> into sales, cost of goods, other income and fixed or variable expenses.
/// </summary>
public sealed partial class ProfitPlanService
{
    /// <summary>
    /// One row per day from <paramref name="from"/> to <paramref name="to"/> (both inclusive) that has any posting. A
    /// null branch reads every branch. Expense accounts that recurring expenses post to count as fixed; every other
    /// expense account counts as variable.
    /// </summary>
    private async Task<List<DayLedger>> LedgerByDayAsync(DateOnly from, DateOnly to, Guid? branch, CancellationToken ct)
    {
        if (to < from) return [];
        // Entries with no branch belong to the default branch, as in branch performance.
        var home = (Guid?)await branchAccess.DefaultBranchIdAsync(ct);
        var rows = await (
                from l in _db.JournalLines.AsNoTracking()
                join e in _db.JournalEntries.AsNoTracking() on l.JournalEntryId equals e.Id
                join a in _db.Accounts.AsNoTracking() on l.AccountId equals a.Id
                where e.IsPosted && e.Date >= @from && e.Date <= to
                      && (branch == null || (e.BranchId ?? home) == branch)
                      && (a.Type == AccountType.Income || a.Type == AccountType.Expense)
                group l by new { e.Date, l.AccountId, a.Type, a.ControlType, a.Code } into g
                select new
                {
                    g.Key.Date, g.Key.AccountId, g.Key.Type, g.Key.ControlType, g.Key.Code,
                    Net = g.Sum(x => x.Debit - x.Credit),
                })
            .ToListAsync(ct);
        if (rows.Count == 0) return [];

        var fixedAccounts = await FixedExpenseAccountsAsync(ct);
        return rows.GroupBy(r => r.Date).OrderBy(g => g.Key).Select(g =>
        {
            decimal sales = 0, cogs = 0, other = 0, fixedCost = 0, variable = 0;
            foreach (var r in g)
            {
                var kind = r.Code == SalesReturnsCode ? 1 : KindOf(r.Type, r.ControlType);
                switch (kind)
                {
                    case 0:
                    case 1:
                        // Sales are credits; returns are debits against them.
                        sales -= r.Net;
                        break;
                    case 2:
                        cogs += r.Net;
                        break;
                    case 4:
                        fixedCost += r.Net;
                        break;
                    case 5:
                        break;
                    default:
                        if (r.Type == AccountType.Income) other -= r.Net;
                        else if (fixedAccounts.Contains(r.AccountId)) fixedCost += r.Net;
                        else variable += r.Net;
                        break;
                }
            }
            return new DayLedger(g.Key, sales, cogs, other, fixedCost, variable);
        }).ToList();
    }

    /// <summary>The ledger accounts recurring expenses post to (through their cashbook category).</summary>
    private async Task<HashSet<Guid>> FixedExpenseAccountsAsync(CancellationToken ct) =>
        (await _db.RecurringExpenses.AsNoTracking()
            .Join(_db.CashbookCategories.AsNoTracking(), r => r.CategoryId, c => c.Id, (r, c) => c.LedgerAccountId)
            .Where(id => id != null)
            .Select(id => id!.Value)
            .Distinct()
            .ToListAsync(ct)).ToHashSet();

    /// <summary>What a day left after goods cost and every expense.</summary>
    private static decimal NetOf(DayLedger l) =>
        l.Sales - l.Cogs + l.OtherIncome - l.FixedExpenses - l.VariableExpenses + l.OneOff;

    /// <summary>
    /// The expense accounts behind the plan: per account, the usual month (the window
    /// [<paramref name="windowFrom"/>, <paramref name="windowTo"/>) scaled by <paramref name="monthly"/>) and what the
    /// plan month itself has posted. Recurring items not yet posted this month are listed by name. Largest first.
    /// </summary>
    private async Task<List<PlanExpenseLineDto>> ExpenseLinesAsync(DateOnly windowFrom, DateOnly windowTo,
        DateOnly first, DateOnly last, Guid? branch, Func<decimal, decimal> monthly,
        IReadOnlyList<PlanRecurringDto> recurring, CancellationToken ct)
    {
        var start = windowFrom < first ? windowFrom : first;
        var end = windowTo.AddDays(-1) > last ? windowTo.AddDays(-1) : last;
        var home = (Guid?)await branchAccess.DefaultBranchIdAsync(ct);
        var rows = await (
                from l in _db.JournalLines.AsNoTracking()
                join e in _db.JournalEntries.AsNoTracking() on l.JournalEntryId equals e.Id
                join a in _db.Accounts.AsNoTracking() on l.AccountId equals a.Id
                where e.IsPosted && e.Date >= start && e.Date <= end
                      && (branch == null || (e.BranchId ?? home) == branch)
                      && a.Type == AccountType.Expense
                group l by new { l.AccountId, a.Name, a.ControlType, a.Type, a.Code, InWindow = e.Date >= windowFrom && e.Date < windowTo, InMonth = e.Date >= first && e.Date <= last } into g
                select new { g.Key.AccountId, g.Key.Name, g.Key.ControlType, g.Key.Type, g.Key.Code, g.Key.InWindow, g.Key.InMonth, Net = g.Sum(x => x.Debit - x.Credit) })
            .ToListAsync(ct);

        var fixedAccounts = await FixedExpenseAccountsAsync(ct);
        var lines = rows
            // Goods cost is not an expense line; the cash, stock and ledger controls never are.
            .Where(r => r.Code != SalesReturnsCode && KindOf(r.Type, r.ControlType) is 3 or 4)
            .GroupBy(r => new { r.AccountId, r.Name })
            .Select(g => new PlanExpenseLineDto(
                g.Key.Name,
                monthly(g.Where(r => r.InWindow).Sum(r => r.Net)),
                Math.Round(g.Where(r => r.InMonth).Sum(r => r.Net), 0, MidpointRounding.AwayFromZero),
                fixedAccounts.Contains(g.Key.AccountId)))
            .Where(l => l.PerMonth != 0 || l.ThisMonth != 0)
            .ToList();
        lines.AddRange(recurring.Where(r => !r.Posted)
            .Select(r => new PlanExpenseLineDto(r.Name, r.Amount, 0m, true)));
        return lines.OrderByDescending(l => Math.Max(l.PerMonth, l.ThisMonth)).ToList();
    }

    /// <summary>
    /// Every active branch's figures for the plan month up to <paramref name="to"/>: sales, net profit, its own target
    /// and how far the profit has come against it.
    /// </summary>
    private async Task<List<PlanBranchDto>> BranchesAsync(DateOnly first, DateOnly to, CancellationToken ct)
    {
        var branches = await _db.Branches.AsNoTracking().Where(b => b.IsActive)
            .OrderBy(b => b.Name).Select(b => new { b.Id, b.Name }).ToListAsync(ct);
        var targets = await _db.ProfitTargets.AsNoTracking()
            .Where(t => t.Month == first && t.BranchId != null)
            .ToDictionaryAsync(t => t.BranchId!.Value, t => t.TargetProfit, ct);
        var result = new List<PlanBranchDto>(branches.Count);
        foreach (var b in branches)
        {
            var ledger = await LedgerByDayAsync(first, to, b.Id, ct);
            var net = ledger.Sum(NetOf);
            decimal? target = targets.TryGetValue(b.Id, out var t) ? t : null;
            result.Add(new PlanBranchDto(b.Id, b.Name, ledger.Sum(l => l.Sales), net, target,
                target is > 0 ? Math.Round(net / target.Value * 100, 1, MidpointRounding.AwayFromZero) : null));
        }
        return result;
    }
}
