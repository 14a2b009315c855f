/*
 * Summarises the agent transactions in an inclusive date range, leaving out cancelled ones. One
 * query groups them by kind, and an in-memory pass folds those groups into collections, cashback,
 * earnings and drive totals. A second query groups the same transactions by float account, and a
 * lookup adds account names to those rows. Accounts with positive deferred commission are fetched
 * separately, and everything is packed positionally into one AgentSummaryDto.
 */
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Enums;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AgentService : IAgentService
{
    public async Task<AgentSummaryDto> SummaryAsync(DateOnly from, DateOnly to, CancellationToken ct)
    {
        var groups = await _db.AgentTransactions.AsNoTracking()
            .Where(t => t.Date >= from && t.Date <= to && t.CancelledAtUtc == null)
            .GroupBy(t => t.Kind)
            .Select(g => new
            {
                Kind = g.Key,
                Count = g.Count(),
                Amount = g.Sum(t => t.Amount),
                Fee = g.Sum(t => t.Fee),
                CashFee = g.Sum(t => t.CashFee),
                Due = g.Sum(t => t.Due),
                Discount = g.Sum(t => t.CustomerDiscount ?? 0m),
                DsrCharge = g.Sum(t => t.DsrCharge),
                Offer = g.Sum(t => t.OfferCashback ? t.Fee - t.CashFee : 0m),
                Released = g.Sum(t => t.DeferredCommission < 0 ? -t.DeferredCommission : 0m),
                Deferred = g.Sum(t => t.DeferredCommission > 0 ? t.DeferredCommission : 0m),
            })
            .ToListAsync(ct);

        var deferred = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.DeferredCommission > 0)
            .OrderBy(a => a.Name)
            .Select(a => new AgentFloatDeferred(a.Id, a.Name, a.DeferredCommission))
            .ToListAsync(ct);

        // With no transactions in range, every total is zero, but the deferred-commission account
        // list is still returned.
        if (groups.Count == 0)
            return new AgentSummaryDto(0, 0m, 0m, 0m, 0m, 0m, 0m, [], null, 0m, 0m, 0m, 0m, 0m, 0m, 0m, deferred, 0m);

        decimal collections = 0m;
        decimal cashback = 0m;
        decimal ourEarnings = 0m;
        decimal drives = 0m;
        foreach (var g in groups)
        {
            // Kinds for which IsDsrFloat is true add to none of the running totals below.
            if (IsDsrFloat(g.Kind)) continue;
            // Every remaining kind, Commission included, adds its fee margin; Commission then
            // stops here and feeds nothing else.
            ourEarnings += g.Fee - g.CashFee;
            if (g.Kind == AgentTxnKind.Commission) continue;
            if (g.Kind == AgentTxnKind.CashOut)
            {
                // For example, Amount 1000 and CashFee 20 give cashback 980, while earnings gain
                // the full 1000 on top of the fee margin.
                cashback += g.Amount - g.CashFee;
                ourEarnings += g.Amount;
            }
            else
            {
                // For example, Amount 500, CashFee 10, Due 100 and Discount 5 add 405 to
                // collections.
                collections += g.Amount + g.CashFee - g.Due - g.Discount;
                drives += g.Amount;
            }
        }

        var kinds = groups
            .Where(k => k.Kind != AgentTxnKind.Commission && !IsDsrFloat(k.Kind))
            .ToList();

        // These are null when a kind has no rows, which the ?? 0m fallbacks in the result handle.
        var dsr = groups.FirstOrDefault(k => k.Kind == AgentTxnKind.FloatIn);
        var dsrDrawdown = groups.FirstOrDefault(k => k.Kind == AgentTxnKind.FloatOut);

        // Count and Amount ignore Commission, FloatIn and FloatOut rows, but Fee sums every kind
        // and adds released deferred commission, turning negative values positive.
        var floatRows = await _db.AgentTransactions.AsNoTracking()
            .Where(t => t.Date >= from && t.Date <= to && t.CancelledAtUtc == null)
            .GroupBy(t => t.FloatAccountId)
            .Select(g => new
            {
                Id = g.Key,
                Count = g.Count(t => t.Kind != AgentTxnKind.Commission && t.Kind != AgentTxnKind.FloatIn && t.Kind != AgentTxnKind.FloatOut),
                Amount = g.Sum(t => t.Kind != AgentTxnKind.Commission && t.Kind != AgentTxnKind.FloatIn && t.Kind != AgentTxnKind.FloatOut ? t.Amount : 0m),
                Fee = g.Sum(t => t.Fee + (t.DeferredCommission < 0 ? -t.DeferredCommission : 0m)),
            })
            .ToListAsync(ct);
        var floatIds = floatRows.Select(f => f.Id).ToList();
        // Names are fetched in one query, limited to the float accounts that actually appear in
        // the rows.
        var names = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => floatIds.Contains(a.Id))
            .ToDictionaryAsync(a => a.Id, a => new { a.Name, a.Type, a.Provider }, ct);
        // Accounts not found get "?" as name and type 0.
        var floats = floatRows
            .Select(f => new AgentFloatTotal(f.Id, names.TryGetValue(f.Id, out var n) ? n.Name : "?",
                names.TryGetValue(f.Id, out var ty) ? (int)ty.Type : 0,
                names.TryGetValue(f.Id, out var pr) ? pr.Provider : null, f.Count, f.Amount, f.Fee))
            .OrderByDescending(f => f.Fee).ThenByDescending(f => f.Amount).ToList();

        // Fee totals include released deferred commission, and the FloatIn fee adds its deferred
        // amount; argument order must match the DTO constructor.
        return new AgentSummaryDto(
            kinds.Sum(k => k.Count), kinds.Sum(k => k.Amount), groups.Sum(k => k.Fee + k.Released),
            collections, cashback, ourEarnings, drives,
            groups.OrderBy(k => k.Kind).Select(k => new AgentKindTotal(k.Kind, k.Count, k.Amount, k.Fee + k.Released)).ToList(),
            floats, groups.Sum(k => k.Due), groups.Sum(k => k.Discount),
            dsr?.Amount ?? 0m, dsrDrawdown?.Amount ?? 0m, (dsr?.Fee ?? 0m) + (dsr?.Deferred ?? 0m),
            dsrDrawdown?.DsrCharge ?? 0m, groups.Sum(k => k.Released), deferred, groups.Sum(k => k.Offer));
    }
}
