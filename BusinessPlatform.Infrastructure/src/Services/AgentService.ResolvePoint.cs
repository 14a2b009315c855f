/*
 * Picks when a float account's agent commission is recognized: existing deferred commission forces
 * AtPayment, then a per-account override in business settings wins, then a type default applies,
 * and DSR accounts are decided by the commission rules.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using BusinessPlatform.Application.Abstractions;
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Application.Common;
using BusinessPlatform.Domain.Agent;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Services;

public sealed partial class AgentService : IAgentService
{
    async Task<AgentCommissionPoint> ResolvePointAsync(FinancialAccount floatAcct, CancellationToken ct)
    {
        // Checked first, so no settings query runs when deferred commission is already held.
        if (floatAcct.DeferredCommission > 0m) return AgentCommissionPoint.AtPayment;
        // Both settings keys come from one untracked query; a missing row passes null to the
        // parser.
        var rows = await _db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == CommissionKey || s.Key == PointsKey)
            .Select(s => new { s.Key, s.Value })
            .ToListAsync(ct);
        if (ParsePoints(rows.FirstOrDefault(r => r.Key == PointsKey)?.Value)
                .TryGetValue(floatAcct.Id, out var explicitPoint))
            return explicitPoint;
        if (floatAcct.Type != FinancialAccountType.DSR)
            return DefaultPoint(floatAcct.Type);
        var rules = ParseRules(rows.FirstOrDefault(r => r.Key == CommissionKey)?.Value);
        var earnsPerTxn = await EarnsPerTransactionAsync([floatAcct.Id], rules, ct);
        // A DSR account earning per transaction gets AtCommission, otherwise AtPayment.
        return earnsPerTxn.Contains(floatAcct.Id) ? AgentCommissionPoint.AtCommission : AgentCommissionPoint.AtPayment;
    }
}
