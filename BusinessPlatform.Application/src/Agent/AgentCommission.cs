using BusinessPlatform.Domain.Enums;

namespace BusinessPlatform.Application.Agent;

public static class AgentCommission
{
    /// <summary>The rule that applies to <paramref name="kind"/> on <paramref name="floatAccountId"/>.</summary>
    public static AgentCommissionRule? Find(
        IEnumerable<AgentCommissionRule> rules, AgentTxnKind kind, Guid? floatAccountId)
    {
        AgentCommissionRule? fallback = null;
        foreach (var r in rules)
        {
            // Rules with zero or negative values are skipped, so they never act as an override or
            // a fallback.
            if (r.Kind != kind || r.Value <= 0) continue;
            // The first tenant-wide rule is kept and later ones are ignored. A float match returns
            // at once.
            if (r.FloatAccountId is null) fallback ??= r;
            else if (floatAccountId is { } f && r.FloatAccountId == f) return r;
        }
        return fallback;
    }

    /// <summary>What the float keeps of <paramref name="amount"/> for that kind.</summary>
    public static decimal Fee(
        IEnumerable<AgentCommissionRule> rules, AgentTxnKind kind, Guid? floatAccountId, decimal amount)
    {
        var rule = Find(rules, kind, floatAccountId);
        if (rule is null || amount <= 0) return 0m;
        // Example: fixed 5 on 2,500 gives 12.50. Percentage 1.5 on 333 gives 4.995, which rounds
        // to 5.00.
        var fee = rule.Mode == CommissionMode.Percent
            ? amount * rule.Value / 100m
            : amount * rule.Value / 1000m;   // fixed is per 1 000 handled
        return Math.Round(fee, 2, MidpointRounding.AwayFromZero);
    }
}
