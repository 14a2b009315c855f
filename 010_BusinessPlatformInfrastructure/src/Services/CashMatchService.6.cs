using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class CashMatchService : ICashMatchService
{
    /// <summary>
    /// Builds today's overview: visible active accounts, own drawer branch first, each with the
    /// summary of its latest cash count for the business date.
    /// </summary>
    public async Task<MatchOverview> OverviewAsync(
        MatchAccess access,
        CancellationToken ct)
    {
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        var scope = await _branch.GetAsync(ct);
        var branch = scope.FilterBranchId;

        // Accounts with no branch pass the branch filter; without full access only bank accounts
        // are listed.
        var accounts = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.IsActive && (branch == null || a.BranchId == branch || a.BranchId == null))
            .Where(a => access.SeesAllAccounts || a.Type == FinancialAccountType.BankAccount)
            .OrderBy(a => a.Type)
            .ThenByDescending(a => a.IsDefault)
            .ThenBy(a => a.Name)
            .ToListAsync(ct);

        var reach = await _branch.GetAsync(ct);
        accounts = accounts.Where(a => a.Name != CashDrawerName).ToList();
        if (reach.Drawers?.Own is { } own)
        {
            // OrderBy is stable, so the type, default and name order holds within each group.
            accounts = accounts.OrderBy(a => a.BranchId == own ? 0 : 1).ToList();
        }

        var ids = accounts.Select(a => a.Id).ToList();
        // An empty id list skips the database query.
        var counts = ids.Count == 0
            ? []
            : await _db.CashCounts.AsNoTracking()
                .Where(c => ids.Contains(c.FinancialAccountId) && c.Date == today)
                .OrderByDescending(c => c.CreatedAtUtc)
                .ToListAsync(ct);

        var summaries = new Dictionary<Guid, CashMatchSummary>();
        foreach (var g in counts.GroupBy(c => c.FinancialAccountId))
        {
            // Counts are sorted newest first, so First() is today's latest count for the account.
            summaries[g.Key] = (await SummariesAsync(
                g.Key,
                new[] { g.First() },
                ct))[0];
        }

        var rows = accounts.Select(a => new MatchOverviewRow(
            a.Id,
            a.Name,
            a.BranchId,
            a.LedgerAccount.ToString().ToLowerInvariant(),
            summaries.GetValueOrDefault(a.Id))).ToList();

        return new MatchOverview(today, rows);
    }
}
