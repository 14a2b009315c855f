/*
 * Builds an agent-desk settings view and a date-range summary for the branch named in the caller's
 * BranchId claim, reading the database without change tracking. Both methods first resolve that
 * branch from the current HTTP request. GetSettingsAsync reports problems as Result failures,
 * while GetSummaryAsync throws InvalidOperationException. The summary splits non-reversed
 * transactions into till flows (M-PESA or no provider), per-provider wallet groups and loans. It
 * then combines the branch's opening float with wallet stock balances to derive closings.
 */
using System.Text.Json;
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Application.Messaging;
using BusinessPlatform.Application.Persistence;
using BusinessPlatform.Data;
using BusinessPlatform.Domain.Auth;
using BusinessPlatform.Domain.Enums;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using MsOptions = Microsoft.Extensions.Options.IOptions<BusinessPlatform.Infrastructure.Messaging.MessagingOptions>;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AgentService(
    ApplicationDbContext db,
    IHttpContextAccessor accessor,
    IAuditLogger audit,
    IAgentEmailRouter emailRouter,
    ILogger<AgentService> logger,
    MsOptions options) : IAgentService
{
    /// <summary>
    /// Returns the branch's opening float, the low-float threshold as a percentage, and open and
    /// close times from ResolveOpenCloseTimesAsync.
    /// </summary>
    public async Task<Result<AgentSettingsDto>> GetSettingsAsync(CancellationToken ct)
    {
        // Without an HTTP context there is no user to read claims from, so this returns a failure
        // instead of dereferencing null.
        var http = accessor.HttpContext; if (http is null)
             return Result.Failure<AgentSettingsDto>("No request", ResultErrorCodes.Unknown);
        // A missing claim and a non-GUID value fail alike, because TryParse returns false for null
        // input.
        if (!Guid.TryParse(http.User.FindFirst(AppClaimTypes.BranchId)?.Value, out var callerBranchId))
            return Result.Failure<AgentSettingsDto>("No branch context", ResultErrorCodes.Unknown);

        var branch = await db.Branches.AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == callerBranchId, ct);
        // NotFound is used only when the claim parses but no branch row has that Id.
        if (branch is null)
            return Result.Failure<AgentSettingsDto>("Branch not found", ResultErrorCodes.NotFound);

        var openingFloat = branch.AgentOpeningFloat;
        var (open, close) = await ResolveOpenCloseTimesAsync(ct);
        // The stored ratio is turned into a percent: a ratio of 0.2 would be reported as 20.
        return Result.Success(new AgentSettingsDto(
            openingFloat,
            AgentForecastDefaults.LowFloatRatio * 100m,
            open,
            close));
    }

    /// <summary>
    /// Both from and to are inclusive bounds on BusinessDate in every query below.
    /// </summary>
    public async Task<AgentSummaryDto> GetSummaryAsync(
        DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Unlike GetSettingsAsync, failures to resolve the caller's branch are thrown, not
        // returned.
        var http = accessor.HttpContext; if (http is null)
             throw new InvalidOperationException("No request");
        if (!Guid.TryParse(http.User.FindFirst(AppClaimTypes.BranchId)?.Value, out var callerBranchId))
            throw new InvalidOperationException("No branch context");

        var branch = await db.Branches.AsNoTracking()
            .FirstOrDefaultAsync(b => b.Id == callerBranchId, ct);
        if (branch is null)
            throw new InvalidOperationException("Branch not found");

        var openingFloat = branch.AgentOpeningFloat;

        // ── physical till flows (B+D vs non-M-PESA channels) ───────
        var txns = await db.AgentTransactions.AsNoTracking()
            .Where(t => t.BranchId == callerBranchId
                     && t.BusinessDate >= from && t.BusinessDate <= to
                     && !t.IsReversed && t.ReversalOfId == null)
            .Select(t => new { t.Kind, t.WalletProvider, t.Amount, t.Commission, t.LanritecCharge })
            .ToListAsync(ct);

        // These totals cover only rows from the query above, which drops both reversed rows and
        // the rows that record a reversal.
        decimal buyIn = 0m, sellIn = 0m;
        decimal lanritecCharge = 0m;   // Lanritec's charge (revenue)
        decimal agentServiceFee = 0m; // branch's service fee on top
        foreach (var t in txns)
        {
            // Other providers are skipped here because the grouped query below totals them, so
            // they are not counted twice.
            if (t.WalletProvider != null && t.WalletProvider != WalletProvider.MPesa)
                continue;
            // Loan rows reach this switch but match no case, so they add nothing to the till
            // totals.
            switch (t.Kind)
            {
                case AgentTxnKind.BuyIn:
                    buyIn += t.Amount;
                    break;
                // Only sell-outs add commission and Lanritec charge here, so any commission on a
                // till buy-in is not summed.
                case AgentTxnKind.SellOut:
                    sellIn += t.Amount;
                    agentServiceFee += t.Commission;
                    lanritecCharge += t.LanritecCharge;
                    break;
            }
        }

        decimal walletOpening = 0m, walletClosing = 0m;
        var walletsBreakdown = new List<AgentWalletBreakdownItem>();

        decimal walletBuyIn = 0m, walletSellOut = 0m, walletLanritecCharge = 0m;
        // Grouping and sums run in the database, one row per non-M-PESA provider. Commission and
        // LanritecCharge sum over all kinds in the group, not just sell-outs.
        var txGroups = await db.Set<AgentTransaction>().AsNoTracking()
            .Where(a => a.BranchId == callerBranchId
                     && a.BusinessDate >= from && a.BusinessDate <= to
                     && !a.IsReversed && a.ReversalOfId == null
                     && a.Kind != AgentTxnKind.Loan
                     && a.WalletProvider != null
                     && a.WalletProvider != WalletProvider.MPesa)
            .GroupBy(a => a.WalletProvider!.Value)
            .Select(g => new
            {
                Provider = g.Key,
                BuyIn = g.Where(x => x.Kind == AgentTxnKind.BuyIn).Sum(x => x.Amount),
                SellOut = g.Where(x => x.Kind == AgentTxnKind.SellOut).Sum(x => x.Amount),
                Commission = g.Sum(x => x.Commission),
                LanritecCharge = g.Sum(x => x.LanritecCharge),
                TxnCount = g.Count(),
            })
            .ToListAsync(ct);

        foreach (var g in txGroups)
        {
            walletBuyIn += g.BuyIn;
            walletSellOut += g.SellOut;
            walletLanritecCharge += g.LanritecCharge;

                // Only the grouped totals and count vary per provider. The other positional
                // arguments are the same constants for every item.
                walletsBreakdown.Add(new AgentWalletBreakdownItem(
                    g.Provider, 0m,
                    g.BuyIn, g.SellOut, g.Commission, 0m, g.LanritecCharge,
                    0m, g.TxnCount, false, null));
        }

        // Wallet opening/closing per provider
        {
            // Runs one stock query per provider that had transactions. A provider with no
            // transactions in the range has no breakdown item and adds no opening balance.
            foreach (var dto in walletsBreakdown)
            {
                // Picks a statement whose range covers the from date. When several overlap, the
                // one with the highest Rank wins.
                var stocks = await db.AgentWalletStocks.AsNoTracking()
                    .Where(s => s.BranchId == callerBranchId
                             && s.WalletProvider == dto.Provider
                             && (s.StatementFrom <= from && s.StatementTo >= from))
                    .OrderByDescending(s => s.Rank)
                    .FirstOrDefaultAsync(ct);

                // A missing statement counts as zero. For example, balance 500, BuyIn 200 and
                // SellOut 50 give an opening of 500 and a closing of 650.
                walletOpening += stocks?.Balance ?? 0m;
                walletClosing += (stocks?.Balance ?? 0m) + dto.BuyIn - dto.SellOut;
            }
        }

        // ── loans (branch-level cash, NOT M-PESA) ────────────────────
        decimal loansGiven = 0m, repaymentsReceived = 0m;
        // Loans are read separately so they stay out of both the till and wallet flows.
        var loanTxns = await db.Set<AgentTransaction>().AsNoTracking()
            .Where(a => a.BranchId == callerBranchId
                     && a.BusinessDate >= from && a.BusinessDate <= to
                     && !a.IsReversed && a.ReversalOfId == null
                     && a.Kind == AgentTxnKind.Loan)
            .Select(a => new { a.LoanType, a.Amount })
            .ToListAsync(ct);

        foreach (var l in loanTxns)
        {
            // A LoanType that is neither Out nor In is counted in loanCount but adds to neither
            // total.
            if (l.LoanType == AgentLoanTypes.Out)
                loansGiven += l.Amount;
            else if (l.LoanType == AgentLoanTypes.In)
                repaymentsReceived += l.Amount;
        }

        // ── counts ───────────────────────────────────────────────────
        var txnCount = txns.Count;
        // txnCount above is txns.Count, so it includes the non-M-PESA wallet rows and loan rows
        // the first loop skipped.
        var loanCount = loanTxns.Count;

        // ── physical totals and closings ─────────────────────────────
        var physicalClosing = openingFloat + buyIn - sellIn;

        // ── opening / closing ────────────────────────────────────────
        var closingTotal = physicalClosing + walletClosing;

        // ── Lanritec revenue (sum across all channels incl. M-PESA) ──
        var allLanritecCharge = lanritecCharge + walletLanritecCharge;
        // This is the same value as allLanritecCharge, passed as its own field.
        var lanritecServiceFeeGot = allLanritecCharge;

        // The physical closing is the opening float plus buyIn minus sellIn: 1000 + 300 − 400
        // gives 600. agentServiceFee fills two fields. The unnamed count runs synchronously
        // without ct. The final SumAsync adds Amount across every kind and provider, loans
        // included.
        return new AgentSummaryDto(
            from,
            to,
            callerBranchId,

            openingFloat, buyIn, sellIn, walletBuyIn,
            walletSellOut, walletOpening, walletClosing,

            agentServiceFee,
            allLanritecCharge,
            walletLanritecCharge,
            agentServiceFee,
            lanritecServiceFeeGot,

            physicalClosing, walletClosing, closingTotal,

            walletsBreakdown,

            db.Set<AgentTransaction>().Count(a => a.BranchId == callerBranchId &&
                a.BusinessDate >= from && a.BusinessDate <= to &&
                !a.IsReversed && a.ReversalOfId == null),
            await db.AgentFloatDeferrals.AsNoTracking()
                .Where(f => f.BranchId == callerBranchId &&
                    f.BusinessDate >= from && f.BusinessDate <= to)
                .OrderBy(f => f.BusinessDate)
                .ThenBy(f => f.Kind)
                .Select(f => new AgentFloatDeferred(
                    f.BusinessDate, f.Kind, f.Amount, f.Applied))
                .ToListAsync(ct),
            await db.Set<AgentTransaction>().AsNoTracking()
                .Where(a => a.BranchId == callerBranchId &&
                    a.BusinessDate >= from && a.BusinessDate <= to &&
                    !a.IsReversed && a.ReversalOfId == null)
                .SumAsync(a => a.Amount, ct),

            loansGiven, repaymentsReceived, loanCount,
            txnCount,

            openingFloat);
    }
}
