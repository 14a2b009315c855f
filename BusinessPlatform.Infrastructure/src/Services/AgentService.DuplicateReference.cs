using BusinessPlatform.Application.Agent;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AgentService : IAgentService
{
    /// <summary>
    /// Soft-warn on a transaction reference that already exists on this SAME float account
    /// within a ±30-day window. Blank references are never checked.
    /// </summary>
    private async Task<Error?> DuplicateReferenceAsync(FinancialAccount floatAcct, string? reference, DateOnly date, CancellationToken ct)
    {
        var refValue = reference?.Trim();
        if (string.IsNullOrEmpty(refValue)) return null;

        // Both sides are lowercased so the match ignores case; the query lowercases the stored
        // reference too, which keeps the SQL comparison consistent.
        var refLower = refValue.ToLower();
        // The window is inclusive on both ends, so a transaction dated 15 March is checked against
        // 14 February through 14 April.
        var from = date.AddDays(-30);
        var to = date.AddDays(30);

        // When several matches exist, the most recent one is reported; cancelled transactions are
        // never counted as duplicates.
        var duplicate = await _db.AgentTransactions.AsNoTracking()
            .Where(t => t.FloatAccountId == floatAcct.Id && t.CancelledAtUtc == null
                && t.Date >= from && t.Date <= to
                && t.Reference != null && t.Reference.ToLower() == refLower)
            .OrderByDescending(t => t.Date)
            .Select(t => new { t.Number, t.Date })
            .FirstOrDefaultAsync(ct);
        if (duplicate is null) return null;

        return Error.NeedsConfirmation(
            $"{floatAcct.Name}-এ রেফারেন্স {refValue} আগেই {duplicate.Date:dd-MM-yyyy} তারিখে ({duplicate.Number}) লেখা আছে। আলাদা লেনদেন হলেই আবার লিখুন। · {floatAcct.Name} already has reference {refValue} on {duplicate.Date:dd-MM-yyyy} ({duplicate.Number}). Record it again only if it is a different transaction.",
            new Dictionary<string, object?>
            {
                ["code"] = "agent.duplicate_reference",
                ["reference"] = refValue,
                ["number"] = duplicate.Number,
                ["date"] = duplicate.Date.ToString("yyyy-MM-dd"),
                ["account"] = floatAcct.Name,
            });
    }

    /// <summary>
    /// The float accounts among <paramref name="sims"/> that earn cash-out commission: all of them
    /// when a catch-all cash-out rule has a value, otherwise those with their own cash-out rule plus
    /// those that already carry a fee on a non-cancelled, non-cashback transaction.
    /// </summary>
    private async Task<HashSet<Guid>> SimsWithCommissionAsync(IReadOnlyList<Guid> sims, IReadOnlyList<AgentCommissionRule> rules, CancellationToken ct)
    {
        if (sims.Count == 0) return [];

        // A catch-all cash-out rule with a positive value covers every account, so the database is
        // not queried at all.
        if (rules.Any(r => r.Kind == AgentTxnKind.CashOut && r.FloatAccountId is null && r.Value > 0m))
            return sims.ToHashSet();

        var found = rules
            .Where(r => r.Kind == AgentTxnKind.CashOut && r.FloatAccountId is { } simId && sims.Contains(simId) && r.Value > 0m)
            .Select(r => r.FloatAccountId!.Value)
            .ToHashSet();
        // An empty rest means every account already has its own rule, so the fee lookup is
        // skipped.
        var rest = sims.Where(s => !found.Contains(s)).ToList();
        if (rest.Count == 0) return found;

        // Only accounts with no rule of their own are queried; cancelled and cashback transactions
        // do not count, and kinds above BalanceOut are left out, so this relies on the enum's
        // numeric order.
        var withFees = await _db.AgentTransactions.AsNoTracking()
            .Where(t => rest.Contains(t.FloatAccountId) && t.CancelledAtUtc == null
                && t.Fee > 0m && t.Kind <= AgentTxnKind.SendMoney && !t.OfferCashback)
            .Select(t => t.FloatAccountId)
            .Distinct()
            .ToListAsync(ct);
        found.UnionWith(withFees);
        return found;
    }
}
