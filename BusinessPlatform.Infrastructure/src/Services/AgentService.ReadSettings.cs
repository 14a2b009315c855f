/*
 * Builds the agent settings view from a single query over up to four saved setting rows plus the
 * active bank and wallet accounts. Commission rules are the saved ones topped up with defaults,
 * and bank accounts get a per-transaction flag.
 */
using BusinessPlatform.Application.Agent;
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Tenancy;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BusinessPlatform.Infrastructure.Services;

/// <summary>EF-backed implementation of <see cref="IAgentService"/>.</summary>
public sealed partial class AgentService : IAgentService
{
    public async Task<AgentSettingsDto> GetAsync(CancellationToken ct = default)
    {
        var savedRows = await _db.BusinessSettings.AsNoTracking()
            .Where(s => s.Key == CommissionKey || s.Key == PointsKey || s.Key == OffersKey || s.Key == DefaultsKey)
            .Select(s => new { s.Key, s.Value })
            .ToListAsync(ct);
        var saved = ParseRules(savedRows.FirstOrDefault(r => r.Key == CommissionKey)?.Value);
        // A default rule is added only when no saved rule shares both its ProviderCode and
        // TimeOfDay, so a saved rule replaces just that one default and defaults for other times
        // still appear.
        var rules = saved.Concat(DefaultRules.Where(d => saved.All(s => s.ProviderCode != d.ProviderCode || s.TimeOfDay != d.TimeOfDay))).ToList();
        var points = ParsePoints(savedRows.FirstOrDefault(r => r.Key == PointsKey)?.Value);

        var floats = await _db.FinancialAccounts.AsNoTracking()
            .Where(a => a.IsActive && (a.Type == FinancialAccountType.Bank || a.Type == FinancialAccountType.Wallet))
            .OrderBy(a => a.Name)
            .Select(a => new { a.Id, a.Type, a.DeferredCommission })
            .ToListAsync(ct);
        // Only bank account ids are checked, and only against the saved rules, not the merged
        // list; wallets are never flagged per-transaction.
        var perTxn = await EarnsPerTransactionAsync(floats.Where(f => f.Type == FinancialAccountType.Bank).Select(f => f.Id).ToList(), saved, ct);

        return new AgentSettingsDto(
            rules,
            floats.Select(f => new AgentFloatPoint(
                    f.Id,
                    f.Type == FinancialAccountType.Bank,
                    f.Type == FinancialAccountType.Bank && perTxn.Contains(f.Id),
                    f.DeferredCommission))
                .ToList(),
            ParseOffers(savedRows.FirstOrDefault(r => r.Key == OffersKey)?.Value),
            DefaultsPollingSeconds: null,
            Defaults: ParseDefaults(savedRows.FirstOrDefault(r => r.Key == DefaultsKey)?.Value));
    }
}
