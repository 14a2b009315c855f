using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class CashMatchService : ICashMatchService
{
    public async Task<Result<CashMatchDetail>> GetDetailAsync(Guid accountId, CancellationToken ct)
    {
        // Newest first, so the summaries keep that order.
        var rows = await _db.CashCounts.AsNoTracking().Where(c => c.FinancialAccountId == accountId)
            .OrderByDescending(c => c.CreatedAtUtc).ToListAsync(ct);
        return new CashMatchDetail(await MapAsync(accountId, rows, ct));
    }

    public async Task<IReadOnlyList<CashMatchSummary>> MapAsync(Guid accountId, IReadOnlyList<CashCount> rows, CancellationToken ct)
    {
        if (rows.Count == 0)
            return Array.Empty<CashMatchSummary>();

        var adjIds = rows.Where(r => r.AdjustmentPaymentId.HasValue).Select(r => r.AdjustmentPaymentId!.Value).ToList();
        // Payment and agent-transaction ids share one set, so a cancelled entry of either kind is
        // flagged by id alone; the set is built empty without a query when no payment adjustments
        // exist.
        var cancelled = adjIds.Count == 0
            ? new HashSet<Guid>()
            : (await _db.Payments.AsNoTracking().Where(p => adjIds.Contains(p.Id) && p.Status == EntryStatus.Cancelled)
                .Select(p => p.Id).ToListAsync(ct)).ToHashSet();
        var agentIds = rows.Where(r => r.AdjustmentAgentTxnId.HasValue).Select(r => r.AdjustmentAgentTxnId!.Value).ToList();
        if (agentIds.Count > 0)
            cancelled.UnionWith(await _db.AgentTransactions.AsNoTracking()
                .Where(t => agentIds.Contains(t.Id) && t.CancelledAtUtc != null)
                .Select(t => t.Id).ToListAsync(ct));
        // The last exact match is taken over every count of the account, not only the rows passed
        // in, so paged or filtered rows still see the true latest zero-difference time; it is null
        // when no count ever balanced.
        var lastMatched = await _db.CashCounts.AsNoTracking()
            .Where(c => c.FinancialAccountId == accountId && c.Difference == 0)
            .MaxAsync(c => (DateTimeOffset?)c.CreatedAtUtc, ct);
        var names = await _users.GetDisplayNamesAsync(
            rows.Select(r => r.CreatedByUserId).Distinct().ToList(), ct);

        // Missing opening balance or collections show as 0, and a creator with no display name
        // gets null.
        return rows.Select(r => new CashMatchSummary(
            r.CreatedByUserId, names.TryGetValue(r.CreatedByUserId, out var n) ? n : null,
            r.CreatedAtUtc.ToDateTime(), r.OpeningBalance ?? 0, r.CashInHand, r.Hasalat ?? 0, r.Difference,
            WalletRows(r.Matching, lastMatched, cancelled), CashRows(r.Matching, lastMatched, cancelled), r.Note,
            r.Id, r.AdjustmentPaymentId.HasValue, r.AdjustmentAgentTxnId.HasValue))
            .ToList();
    }
}
