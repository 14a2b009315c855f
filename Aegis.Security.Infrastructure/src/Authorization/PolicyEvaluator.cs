using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Microsoft.Extensions.Logging;

namespace Aegis.Security.Infrastructure.Authorization;

/// <summary>
/// Evaluates dynamic policies attached to routes, menus, or roles against the
/// current request context. Combinator semantics: "any" (at least one rule passes),
/// otherwise every rule must pass. Effect: a matching deny rejects, a non-matching allow rejects.
/// </summary>
public sealed class PolicyEvaluator : IPolicyEvaluator
{
    // TTL-bounded cache for the attachment map. A 5-minute window bounds staleness.
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);

    // Side-table: CachedMap → materialized AttachmentMap. Walking the cached
    // shape into entity-backed policies is expensive enough (allocates a graph
    // of AegisPolicy+AegisPolicyRule per request) that we cache the conversion
    // per snapshot instance. New cache entries (after a miss / refresh) have a
    // fresh CachedMap reference and get materialized exactly once.
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CachedMap, AttachmentMap> Materialized = new();

    private readonly IAegisRepo _repo;
    private readonly IAegisCache _cache;
    private readonly ILogger<PolicyEvaluator> _log;

    public PolicyEvaluator(IAegisRepo repo, IAegisCache cache, ILogger<PolicyEvaluator> log)
    {
        _repo = repo;
        _cache = cache;
        _log = log;
    }

    public async Task<PolicyEvaluationResult> EvaluateRoutePoliciesAsync(Guid routeId, AegisPolicyContext ctx, CancellationToken ct = default)
    {
        var map = await LoadAllAsync(ct);
        // A target with no attached policies yields null, which Evaluate treats as allowed.
        var policies = map.Route.GetValueOrDefault(routeId);
        return Evaluate(policies, ctx);
    }

    public async Task<PolicyEvaluationResult> EvaluateMenuPoliciesAsync(Guid menuId, AegisPolicyContext ctx, CancellationToken ct = default)
    {
        var map = await LoadAllAsync(ct);
        var policies = map.Menu.GetValueOrDefault(menuId);
        return Evaluate(policies, ctx);
    }

    public async Task<PolicyEvaluationResult> EvaluateRolePoliciesAsync(Guid roleId, AegisPolicyContext ctx, CancellationToken ct = default)
    {
        var map = await LoadAllAsync(ct);
        var policies = map.Role.GetValueOrDefault(roleId);
        return Evaluate(policies, ctx);
    }

    private static PolicyEvaluationResult Evaluate(
        IReadOnlyList<AegisPolicy>? policies,
        AegisPolicyContext ctx)
    {
        // No policies → allowed.
        if (policies == null || policies.Count == 0)
            return new PolicyEvaluationResult(PolicyDecision.Allow, Array.Empty<string>(), Array.Empty<string>());

        var denies = new List<string>();
        var unmatchedAllows = new List<string>();

        // Priority ordering only sets the order of names in the two result lists. The decision
        // does not depend on it, because every policy is visited and any single entry in either
        // list denies.
        foreach (var policy in policies.OrderBy(p => p.Priority))
        {
            // Rules are sorted by Order because Any and All stop at the first decisive rule. The
            // order therefore decides which rules actually run. A policy with no rules always
            // matches, so a rule-less deny policy denies every request.
            var rules = policy.Rules?.OrderBy(r => r.Order).ToList() ?? new();
            // Any Combinator other than "any", including null, means every rule must pass.
            bool match = rules.Count == 0
                ? true
                : string.Equals(policy.Combinator, "any", StringComparison.OrdinalIgnoreCase)
                    ? rules.Any(r => EvaluateRule(r, ctx))
                    : rules.All(r => EvaluateRule(r, ctx));

            // Only "deny" (case-insensitive) is a deny effect. Every other value, including null,
            // is treated as allow.
            if (string.Equals(policy.Effect, "deny", StringComparison.OrdinalIgnoreCase))
            {
                if (match) denies.Add(policy.Name);
            }
            else if (!match)
            {
                // An allow rule whose rule-chain didn't match fails the check.
                unmatchedAllows.Add(policy.Name); // record as the failing-allow policy for diagnostics
            }
        }

        // Any matching deny wins; otherwise if any allow failed to match, deny.
        var decision = (denies.Count > 0 || unmatchedAllows.Count > 0)
            ? PolicyDecision.Deny
            : PolicyDecision.Allow;

        // The lists are returned even when the decision is Allowed; they are empty in that case.
        return new PolicyEvaluationResult(decision, denies, unmatchedAllows);
    }

    /// <summary>
    /// A null RuleType falls through to the default arm and counts as no match.
    /// </summary>
    private static bool EvaluateRule(AegisPolicyRule rule, AegisPolicyContext ctx) => rule.RuleType?.ToLowerInvariant() switch
    {
        "time_window" => TimeWindowRule.Evaluate(rule, ctx),
        "day_of_week" => DayOfWeekRule.Evaluate(rule, ctx),
        "user_attribute" or "claim" => ClaimRule.Evaluate(rule, ctx),
        "ip_cidr" => IpCidrRule.Evaluate(rule, ctx),
        _ => false // unknown rule types fail-safe to "no match" → allow-walks deny.
    };

    private async Task<AttachmentMap> LoadAllAsync(CancellationToken ct)
    {
        var snapshot = await _cache.GetAsync<CachedMap>("aegis:policies", ct);
        if (snapshot is not null)
            return Materialized.GetValue(snapshot, c => c.ToMap());

        // The three loads run one after another. Concurrent misses each query the repository and
        // overwrite the cache entry with an equivalent snapshot.
        var route = await _repo.GetRoutePoliciesAsync(ct);
        var menu = await _repo.GetMenuPoliciesAsync(ct);
        var role = await _repo.GetRolePoliciesAsync(ct);

        // Cache the detached snapshot only — no EF tracking graph survives.
        var toCache = CachedMap.From(route, menu, role);
        // After this call, policy changes in the store become visible only when the entry expires,
        // up to CacheTtl later.
        await _cache.SetAsync("aegis:policies", toCache, CacheTtl, ct);

        // Return the same conversion the cache path uses, so behaviour is
        // identical on cache hit vs miss.
        return Materialized.GetValue(toCache, c => c.ToMap());
    }

    // ── Cache snapshots ──────────────────────────────────────────────────
    // Detached, immutable shapes used for cross-request caching. Keeping AegisPolicy
    // (a live EF aggregate) out of the cache avoids handing a tracked graph from
    // one request to another.

    private sealed record AttachmentMap(
        IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>> Route,
        IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>> Menu,
        IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>> Role);

    /// <summary>
    /// Plain lists and dictionaries are used here so the snapshot holds no entity references.
    /// </summary>
    private sealed record CachedMap(
        Dictionary<Guid, List<CachedPolicy>> Route,
        Dictionary<Guid, List<CachedPolicy>> Menu,
        Dictionary<Guid, List<CachedPolicy>> Role)
    {
        public static CachedMap From(
            IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>> r,
            IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>> m,
            IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>> rl) =>
            new(Convert(r), Convert(m), Convert(rl));

        public AttachmentMap ToMap() => new(
            Route.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<AegisPolicy>)kv.Value.Select(p => p.ToEntity()).ToList()),
            Menu.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<AegisPolicy>)kv.Value.Select(p => p.ToEntity()).ToList()),
            Role.ToDictionary(kv => kv.Key, kv => (IReadOnlyList<AegisPolicy>)kv.Value.Select(p => p.ToEntity()).ToList()));

        private static Dictionary<Guid, List<CachedPolicy>> Convert(IReadOnlyDictionary<Guid, IReadOnlyList<AegisPolicy>> src)
            => src.ToDictionary(kv => kv.Key, kv => kv.Value.Select(CachedPolicy.From).ToList());
    }

    private sealed record CachedPolicy(Guid Id, string? Name, string? Effect, string? Combinator, int Priority, bool IsActive, List<CachedRule> Rules)
    {
        /// <summary>
        /// Null Rules become an empty list, which Evaluate treats as an always-matching policy.
        /// </summary>
        public static CachedPolicy From(AegisPolicy p) => new(
            p.Id,
            p.Name,
            p.Effect,
            p.Combinator,
            p.Priority,
            p.IsActive,
            (p.Rules ?? new List<AegisPolicyRule>()).Select(CachedRule.From).ToList());

        /// <summary>
        /// A fresh entity is built on each materialization, so callers never share tracked
        /// instances. DisplayName is filled from Name because the snapshot does not carry it.
        /// </summary>
        public AegisPolicy ToEntity()
        {
            var policy = new AegisPolicy
            {
                Id = Id,
                Name = Name!,
                DisplayName = Name!,
                Effect = Effect!,
                Combinator = Combinator!,
                Priority = Priority,
                IsActive = IsActive,
            };
            foreach (var rule in Rules)
                policy.Rules.Add(rule.ToEntity());
            return policy;
        }
    }

    private sealed record CachedRule(Guid Id, string? RuleType, string? Operator, string? Attribute, string? ExpectedValue, int Order)
    {
        public static CachedRule From(AegisPolicyRule r) => new(r.Id, r.RuleType, r.Operator, r.Attribute, r.ExpectedValue, r.Order);

        public AegisPolicyRule ToEntity() => new()
        {
            Id = Id,
            RuleType = RuleType!,
            Operator = Operator!,
            Attribute = Attribute!,
            ExpectedValue = ExpectedValue!,
            Order = Order,
        };
    }
}
