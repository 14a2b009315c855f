/*
 * Every statement here is built from LedgerNetsAsync, which sums debit minus credit per account
 * over posted entries up to a date, optionally from a start date. Trial balance, balance sheet and
 * the asset or liability schedule read all history up to their date, while profit and loss reads
 * only its window. Signed turns a raw net into a normal-side amount for display lines. The cash
 * flow report runs its own queries over the money accounts' ledger accounts and classes each entry
 * that moved cash.
 */
using BusinessPlatform.Application.Reports;
using BusinessPlatform.Domain.Accounting;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>
/// The statements read from the ledger: every figure is the net of posted journal lines
/// (debit − credit) per account, signed by the account's normal side. Whole-business reads;
/// the web edge refuses them to a caller pinned to a branch.
/// </summary>
public sealed partial class ReportService
{
    /// <summary>Each account's debit − credit over the posted entries dated from
    /// <paramref name="from"/> (all history when null) to <paramref name="to"/>.</summary>
    private async Task<List<(Account Account, decimal Net)>> LedgerNetsAsync(DateOnly? from, DateOnly to, CancellationToken ct)
    {
        // The grouping and sum run in the database; a null from leaves the lower date bound off,
        // so the net is cumulative.
        var nets = await _db.JournalLines.AsNoTracking()
            .Where(l => l.JournalEntry.IsPosted && l.JournalEntry.Date <= to
                && (from == null || l.JournalEntry.Date >= from))
            .GroupBy(l => l.AccountId)
            .Select(g => new { AccountId = g.Key, Net = g.Sum(x => x.Debit - x.Credit) })
            .ToDictionaryAsync(x => x.AccountId, x => x.Net, ct);
        // Only accounts that have lines in range are loaded, so an account with no activity never
        // appears.
        var ids = nets.Keys.ToList();
        // Deleted accounts still carry their history, so they are read too.
        var accounts = await _db.Accounts.IgnoreQueryFilters().AsNoTracking()
            .Where(a => ids.Contains(a.Id)).ToListAsync(ct);
        // The nets lookup cannot miss, because accounts were fetched by these same keys. Zero nets
        // are dropped, and codes sort ordinally, so "1000" comes before "200".
        return accounts.Select(a => (a, nets[a.Id]))
            .Where(x => x.Item2 != 0m)
            .OrderBy(x => x.a.Code, StringComparer.Ordinal).ToList();
    }

    /// <summary>A balance on the account's own normal side: credit-normal accounts flip the sign.</summary>
    private static decimal Signed(Account a, decimal net) => a.NormalBalance == NormalBalance.Credit ? -net : net;

    public async Task<TrialBalanceReport> TrialBalanceAsync(DateOnly asOf, CancellationToken ct)
    {
        // A positive net goes to the debit column and a negative one to the credit column, e.g.
        // net -75 gives debit 0 and credit 75.
        var rows = (await LedgerNetsAsync(null, asOf, ct))
            .Select(x => new TrialBalanceRow(x.Account.Id, x.Account.Code, x.Account.Name,
                x.Net > 0 ? x.Net : 0m, x.Net < 0 ? -x.Net : 0m))
            .ToList();
        var debit = rows.Sum(r => r.Debit);
        var credit = rows.Sum(r => r.Credit);
        // The last figure is debit minus credit, e.g. totals 500 and 480 give 20.
        return new TrialBalanceReport(asOf, rows, debit, credit, debit - credit);
    }

    public async Task<ProfitAndLossReport> ProfitAndLossAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var nets = await LedgerNetsAsync(from, to, ct);
        // Each line is labelled with its control type when it has one, otherwise with the account
        // type's name. A credit-normal income account with net -300 shows 300.
        List<ProfitAndLossLine> Of(AccountType type) => nets.Where(x => x.Account.Type == type)
            .Select(x => new ProfitAndLossLine(x.Account.ControlType == ControlAccountType.None ? type.ToString() : x.Account.ControlType.ToString(),
                x.Account.Id, x.Account.Name, Signed(x.Account, x.Net)))
            .ToList();
        var income = Of(AccountType.Income);
        var expense = Of(AccountType.Expense);
        var totalIncome = income.Sum(l => l.Amount);
        var totalExpense = expense.Sum(l => l.Amount);
        // Net profit is total income less total expense.
        return new ProfitAndLossReport(from, to, income, totalIncome, expense, totalExpense, totalIncome - totalExpense);
    }

    public async Task<BalanceSheetReport> BalanceSheetAsync(DateOnly asOf, CancellationToken ct)
    {
        var nets = await LedgerNetsAsync(null, asOf, ct);
        List<BalanceSheetLine> Of(AccountType type) => nets.Where(x => x.Account.Type == type)
            .Select(x => new BalanceSheetLine(x.Account.Id, x.Account.Code, x.Account.Name, Signed(x.Account, x.Net)))
            .ToList();
        var assets = Of(AccountType.Asset);
        var liabilities = Of(AccountType.Liability);
        var equity = Of(AccountType.Equity);
        // Income less expense not yet closed into equity: the profit the business has kept.
        var retained = -nets.Where(x => x.Account.Type is AccountType.Income or AccountType.Expense).Sum(x => x.Net);
        var totalAssets = assets.Sum(l => l.Amount);
        var totalLiabilities = liabilities.Sum(l => l.Amount);
        // Retained profit is folded into the equity total so the sheet can balance before any
        // closing entries.
        var totalEquity = equity.Sum(l => l.Amount) + retained;
        // The balanced flag allows under half a cent of difference between assets and liabilities
        // plus equity.
        return new BalanceSheetReport(asOf, assets, totalAssets, liabilities, totalLiabilities, equity, retained,
            totalEquity, totalLiabilities + totalEquity, Math.Abs(totalAssets - totalLiabilities - totalEquity) < 0.005m);
    }

    public async Task<AssetLiabilityReport> AssetsLiabilitiesAsync(bool assets, DateOnly asOf, CancellationToken ct)
    {
        var type = assets ? AccountType.Asset : AccountType.Liability;
        // Control accounts (cash & bank, receivables, stock …) make the schedule's groups; every
        // other account falls under the side's own name.
        var groups = (await LedgerNetsAsync(null, asOf, ct))
            .Where(x => x.Account.Type == type)
            .GroupBy(x => x.Account.ControlType == ControlAccountType.None ? type.ToString() : x.Account.ControlType.ToString())
            .Select(g =>
            {
                var lines = g.Select(x => new ScheduleLine(x.Account.Id, x.Account.Code, x.Account.Name, Signed(x.Account, x.Net))).ToList();
                // Groups are ordered by subtotal, largest first.
                return new ScheduleGroup(g.Key, lines, lines.Sum(l => l.Amount));
            })
            .OrderByDescending(g => g.Subtotal).ToList();
        return new AssetLiabilityReport(asOf, assets, groups, groups.Sum(g => g.Subtotal));
    }

    public async Task<CashFlowReport> CashFlowAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Cash is every money account's ledger account.
        var cashIds = await _db.FinancialAccounts.IgnoreQueryFilters().AsNoTracking()
            .Select(f => f.LedgerAccountId).Distinct().ToListAsync(ct);
        // The nullable sum makes an empty set give 0 rather than failing; only lines dated before
        // from count toward the opening.
        var opening = await _db.JournalLines.AsNoTracking()
            .Where(l => l.JournalEntry.IsPosted && l.JournalEntry.Date < from && cashIds.Contains(l.AccountId))
            .SumAsync(l => (decimal?)(l.Debit - l.Credit), ct) ?? 0m;
        // Direct method: each posted entry that moved cash in the window, classed by its largest
        // non-cash line.
        var lines = await _db.JournalLines.AsNoTracking()
            .Where(l => l.JournalEntry.IsPosted && l.JournalEntry.Date >= from && l.JournalEntry.Date <= to
                && _db.JournalLines.Any(c => c.JournalEntryId == l.JournalEntryId && cashIds.Contains(c.AccountId)))
            .Select(l => new { l.JournalEntryId, l.AccountId, Net = l.Debit - l.Credit })
            .ToListAsync(ct);
        var kinds = await _db.Accounts.IgnoreQueryFilters().AsNoTracking()
            .Select(a => new { a.Id, a.Type, a.ControlType })
            .ToDictionaryAsync(a => a.Id, ct);
        decimal operating = 0m, investing = 0m, financing = 0m;
        // Lines are grouped per entry, and each entry is classed as a whole.
        foreach (var entry in lines.GroupBy(l => l.JournalEntryId))
        {
            var delta = entry.Where(l => cashIds.Contains(l.AccountId)).Sum(l => l.Net);
            // An entry whose cash lines cancel out, such as a move between two money accounts,
            // changes no total.
            if (delta == 0m) continue;
            // The non-cash line with the largest absolute net decides the class; an entry with no
            // non-cash line, or whose account is not in kinds, falls to operating.
            var other = entry.Where(l => !cashIds.Contains(l.AccountId)).OrderByDescending(l => Math.Abs(l.Net)).FirstOrDefault();
            var kind = other is not null && kinds.TryGetValue(other.AccountId, out var k) ? k : null;
            // Fixed-asset related controls are checked first, then equity accounts and loan or
            // owner controls; everything else is operating.
            if (kind?.ControlType is ControlAccountType.FixedAsset or ControlAccountType.AccumulatedDepreciation
                or ControlAccountType.AssetDisposalGain or ControlAccountType.AssetDisposalLoss)
                investing += delta;
            else if (kind?.Type == AccountType.Equity || kind?.ControlType is ControlAccountType.LoanPayable
                or ControlAccountType.OwnerCapital or ControlAccountType.OwnerDrawings)
                financing += delta;
            else
                operating += delta;
        }
        var net = operating + investing + financing;
        // Closing cash is opening plus the net of the three classes.
        return new CashFlowReport(from, to, operating, investing, financing, net, opening, opening + net);
    }
}
