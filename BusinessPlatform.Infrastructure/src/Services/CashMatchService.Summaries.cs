/*
 * Builds display summaries for an account's cash counts. It gathers everything it needs in a few
 * batched lookups: a single set of cancelled booking ids, drawn from both payments and agent
 * transactions, the time of the account's latest matched count, and the creators' display names.
 * StatusOf then works out each row's status from those values.
 */
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Finance;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class CashMatchService : ICashMatchService
{
    private async Task<IReadOnlyList<CashMatchSummary>> SummariesAsync(Guid accountId, IReadOnlyList<CashCount> rows, CancellationToken ct)
    {
        // Returning early on an empty input skips every database and user lookup.
        if (rows.Count == 0)
            return Array.Empty<CashMatchSummary>();

        var adjIds = rows.Where(r => r.AdjustmentPaymentId.HasValue).Select(r => r.AdjustmentPaymentId!.Value).ToList();
        // The set starts empty when there are no payment ids, so the agent ids can still be added
        // to it; payment and agent Guids share one set.
        var cancelled = adjIds.Count == 0
            ? new HashSet<Guid>()
            : (await _db.Payments.AsNoTracking().Where(p => adjIds.Contains(p.Id) && p.Status == DocumentStatus.Cancelled)
                .Select(p => p.Id).ToListAsync(ct)).ToHashSet();
        var agentIds = rows.Where(r => r.AdjustmentAgentTxnId.HasValue).Select(r => r.AdjustmentAgentTxnId!.Value).ToList();
        if (agentIds.Count > 0)
            cancelled.UnionWith(await _db.AgentTransactions.AsNoTracking()
                .Where(t => agentIds.Contains(t.Id) && t.CancelledAtUtc != null)
                .Select(t => t.Id).ToListAsync(ct));
        // The nullable cast makes MaxAsync give null rather than throw when the account has no
        // matched count.
        var lastMatched = await _db.CashCounts.AsNoTracking()
            .Where(c => c.FinancialAccountId == accountId && c.Difference == 0)
            .MaxAsync(c => (DateTimeOffset?)c.CreatedAtUtc, ct);
        var names = await _users.GetDisplayNamesAsync(
            rows.Select(r => r.CreatedByUserId).Distinct().ToList(), ct);

        // A creator with no display name gets an empty name.
        return rows.Select(r => new CashMatchSummary(
            r.Id, r.Date, r.Expected, r.Counted, r.Difference,
            StatusOf(r, lastMatched, cancelled), r.ReasonCode, r.ReasonText,
            names.TryGetValue(r.CreatedByUserId, out var n) ? n : "", r.CreatedAtUtc, r.FinancialAccountId))
            .ToList();
    }

    /// <summary>
    /// A count with no difference is Matched. A booked difference is Booked until its
    /// payment or agent transaction is cancelled (BookingCancelled); a difference left open is
    /// ClearedLater once a later count of the account matched, else Open.
    /// </summary>
    internal static CashMatchStatus StatusOf(CashCount r, DateTimeOffset? lastMatched, IReadOnlySet<Guid> cancelled)
    {
        if (r.Difference == 0m) return CashMatchStatus.Matched;
        // When both ids are set, the payment id wins.
        if ((r.AdjustmentPaymentId ?? r.AdjustmentAgentTxnId) is { } adj)
            return cancelled.Contains(adj) ? CashMatchStatus.BookingCancelled : CashMatchStatus.Booked;
        // A null lastMatched compares false, giving Open. For example, a count created at 10:00
        // with a later matched count at 11:00 is ClearedLater.
        return lastMatched > r.CreatedAtUtc ? CashMatchStatus.ClearedLater : CashMatchStatus.Open;
    }
}
