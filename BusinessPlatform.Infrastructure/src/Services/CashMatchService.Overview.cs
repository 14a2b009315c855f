/*
 * Builds today's cash-match overview of the active accounts the caller may see. Accounts are
 * filtered in the query by branch and access, then by the branch reach, with the caller's own
 * drawer moved first. Today's counts are loaded in one query and summarised per account, then each
 * account's day is read to compute its expected balance.
 */
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class CashMatchService : ICashMatchService
{
    public async Task<MatchOverview> OverviewAsync(
        MatchAccess access,
        CancellationToken ct)
    {
        // This one date scopes both the count query and each account's day read.
        var (today, _) = await BusinessClock.TodayAsync(_db, ct);
        var scope = await _branch.GetAsync(ct);
        var branch = scope.FilterBranchId;

        // Accounts with no branch pass the branch filter; without full access only cash drawers
        // are listed.
        var accounts = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.IsActive && (branch == null || a.BranchId == branch || a.BranchId == null))
            .Where(a => access.SeesAllAccounts || a.Type == FinancialAccountType.Cash)
            .OrderBy(a => a.Type)
            .ThenByDescending(a => a.IsDefault)
            .ThenBy(a => a.Name)
            .ToListAsync(ct);

        var reach = await _branch.GetAsync(ct);
        // Accounts that fail MayOpen for the scope are dropped after the query.
        accounts = accounts.Where(a => MayOpen(reach, a)).ToList();
        if (reach.Drawers?.Own is { } own)
        {
            // OrderBy is stable, so only the own drawer moves to the front and the rest keep their
            // type, default and name order.
            accounts = accounts.OrderBy(a => a.Id == own ? 0 : 1).ToList();
        }

        var ids = accounts.Select(a => a.Id).ToList();
        // With no accounts the count query is skipped and counts stays empty.
        var counts = ids.Count == 0
            ? []
            : await _db.CashCounts.AsNoTracking()
                .Where(c => ids.Contains(c.FinancialAccountId) && c.Date == today)
                .OrderByDescending(c => c.CreatedAtUtc)
                .ToListAsync(ct);

        var summaries = new Dictionary<Guid, CashMatchSummary>();
        foreach (var g in counts.GroupBy(c => c.FinancialAccountId))
        {
            // Counts are newest first, so g.First() is the account's latest count today and only
            // it is summarised.
            summaries[g.Key] = (await SummariesAsync(
                g.Key,
                new[] { g.First() },
                ct))[0];
        }

        var rows = new List<MatchOverviewRow>(accounts.Count);
        foreach (var a in accounts)
        {
            // Expected is today's opening + in − out, the same figure the account's day shows.
            var read = await ReadDayAsync(a, today, true, ct);
            // An account with no count today gets the default in place of a summary.
            rows.Add(new MatchOverviewRow(a.Id, a.Name, a.Type, KindOf(a.Type), a.Provider,
                Money.ToPoisha(read.Opening + read.Entries.Sum(e => e.Net)), summaries.GetValueOrDefault(a.Id)));
        }

        return new MatchOverview(today, rows);
    }
}
