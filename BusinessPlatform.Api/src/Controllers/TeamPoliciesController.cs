/*
 * Manages one business's deny-effect access policies stored in the Aegis database, exposed as
 * list, create, update and delete endpoints. Every action first checks the caller's plan for the
 * "policies" feature, then works only on policies whose Name begins with the tenant prefix. Create
 * and Update build rules through Apply, reconcile route attachments through AttachRoutesAsync,
 * save once, and then remove the "aegis:policies" cache key. Responses rebuild the DTO from the
 * stored rules and attached route templates, and derive the module list from which templates match
 * each module's prefixes.
 */
using Aegis.Security.Core;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Aegis.Security.Infrastructure.Persistence;
using BusinessPlatform.Api.Common;
using BusinessPlatform.Application.Subscriptions;
using BusinessPlatform.Application.Tenancy;
using BusinessPlatform.Domain.Common;
using ITenantContext = BusinessPlatform.Domain.Common.ITenantContext;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Controllers;

/// <summary>
/// Team access policies backed by Aegis. Each business owns its own set of
/// <c>biz-{businessId:N}-*</c> policies; the rule sets are (time_window /
/// day_of_week / ip_cidr) + a business_id equality check, attached to route
/// templates stored in Aegis.
/// </summary>
[ApiController]
[Route("api/team/policies")]
public sealed class TeamPoliciesController : TenantControllerBase
{
    /// <summary>
    /// API path prefixes each target module protects.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> RoutePrefixesByModule =
        new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["sales"] = ["api/sales"],
            ["purchases"] = ["api/purchases"],
            ["catalog"] = ["api/catalog", "api/products"],
            ["inventory"] = ["api/inventory"],
            ["parties"] = ["api/parties"],
            ["payments"] = ["api/payments"],
            ["expenses"] = ["api/expenses"],
            ["accounting"] = ["api/accounting"],
            ["reports"] = ["api/reports", "api/dashboard"],
            ["hr"] = ["api/hr"],
            ["notifications"] = ["api/notifications"],
            ["settings"] = ["api/settings", "api/parameters"],
            ["team"] = ["api/members"],
            ["media"] = ["api/media"],
        };

    private readonly AegisDbContext _aegis;
    private readonly IAegisCache _cache;
    private readonly ICurrentUser _user;
    private readonly ITenantContext _tenant;
    private readonly IEntitlementService _entitlements;

    public TeamPoliciesController(AegisDbContext aegis, IAegisCache cache, ICurrentUser user, ITenantContext tenant, IEntitlementService entitlements)
    {
        _aegis = aegis;
        _cache = cache;
        _user = user;
        _tenant = tenant;
        _entitlements = entitlements;
    }

    /// <summary>
    /// The N format writes the Guid as 32 hex digits without hyphens. List and OwnPolicyAsync
    /// decide ownership by this prefix, so changing its format would leave existing policies
    /// unreachable.
    /// </summary>
    private string Prefix => $"biz-{_tenant.BusinessId:N}-";

    [HttpGet]
    public async Task<IActionResult> List(CancellationToken ct)
    {
        // A non-null result is a ready Forbidden response, and the pattern match returns it before
        // any data is read.
        if (await RequirePolicyFeatureAsync(ct) is { } planGate) return planGate;
        var prefix = Prefix;
        // Rules are loaded eagerly because ToDto reads them to rebuild the time, day and IP
        // fields.
        var policies = await _aegis.Policies.AsNoTracking()
            .Include(p => p.Rules)
            .Where(p => p.Name.StartsWith(prefix))
            .OrderBy(p => p.DisplayName)
            .ToListAsync(ct);

        // Attachments for all listed policies come back in one joined query, with Contains
        // filtering on the collected ids. They are then grouped per policy in memory.
        var ids = policies.Select(p => p.Id).ToList();
        var attachments = await _aegis.RoutePolicies.AsNoTracking()
            .Join(_aegis.Routes, rp => rp.RouteId, r => r.Id, (rp, r) => new { rp.PolicyId, r.Template })
            .Where(a => ids.Contains(a.PolicyId))
            .ToListAsync(ct);

        return Ok(policies.Select(p => ToDto(p, attachments.Where(a => a.PolicyId == p.Id).Select(a => a.Template).ToList())).ToList());
    }

    /// <summary>
    /// Reconciles which routes a policy governs against the set of API route
    /// template prefixes the chosen modules map to. Called on every
    /// create/update so switching the module coverage takes effect without a
    /// separate step; the caller saves the changes.
    /// </summary>
    private async Task AttachRoutesAsync(AegisPolicy policy, IReadOnlyList<string> targetModules, CancellationToken ct)
    {
        // For example, the modules [catalog, reports] yield api/catalog, api/products, api/reports
        // and api/dashboard. Unknown names are dropped, although Validate already rejects them.
        var prefixes = targetModules
            .Where(RoutePrefixesByModule.ContainsKey)
            .SelectMany(m => RoutePrefixesByModule[m])
            .Distinct()
            .ToList();

        // When no prefix remains, routes and wanted stay empty, so every existing attachment of
        // the policy is removed below.
        IReadOnlyList<(Guid Id, string Template)> routes = [];
        if (prefixes.Count > 0)
        {
            // Every active route that is not anonymous is loaded, and prefix filtering happens in
            // memory. Anonymous routes are never attached.
            routes = (await _aegis.Routes.AsNoTracking()
                .Where(r => r.IsActive && !r.AllowAnonymous)
                .Select(r => new { r.Id, r.Template })
                .ToListAsync(ct))
                .Select(r => (r.Id, r.Template))
                .ToList();
        }

        // Matching is a plain case-insensitive StartsWith, so the prefix api/sales also matches a
        // template such as api/salesorders.
        var wanted = routes
            .Where(r => prefixes.Any(p => r.Template.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .Select(r => r.Id)
            .ToHashSet();

        // These rows are tracked so that RemoveRange marks them for deletion. Nothing is written
        // until the caller runs SaveChangesAsync.
        var existing = await _aegis.RoutePolicies.Where(rp => rp.PolicyId == policy.Id).ToListAsync(ct);
        _aegis.RoutePolicies.RemoveRange(existing.Where(rp => !wanted.Contains(rp.RouteId)));

        // have includes rows just marked for removal. Those ids are not in wanted, so they are
        // never re-added.
        var have = existing.Select(rp => rp.RouteId).ToHashSet();
        foreach (var routeId in wanted.Where(w => !have.Contains(w)))
        {
            _aegis.RoutePolicies.Add(new RoutePolicy { RouteId = routeId, PolicyId = policy.Id });
        }
    }

    [HttpPost]
    public async Task<IActionResult> Create([FromBody] UpsertBusinessPolicyInput input, CancellationToken ct)
    {
        if (await RequirePolicyFeatureAsync(ct) is { } planGate) return planGate;
        if (Validate(input) is { } bad) return ApiResults.Problem(bad);

        // The name is the tenant prefix plus the slugged title; a title of "Night Shift" gives
        // biz-<hex>-night-shift.
        var policy = new AegisPolicy
        {
            Id = Guid.NewGuid(),
            Name = Prefix + Slug(input.Title),
            CreatedAt = DateTimeOffset.UtcNow,
        };
        // Apply fills in the rules on the new object. On a conflict the policy is never added to
        // the context, so nothing is saved.
        Apply(policy, input);

        // Uniqueness is checked on the slugged name, so "Night Shift" and "night-shift!" collide.
        if (await _aegis.Policies.AnyAsync(p => p.Name == policy.Name, ct))
            return ApiResults.Problem(Application.Common.Error.Conflict("A policy with this title already exists for this business."));

        _aegis.Policies.Add(policy);
        await AttachRoutesAsync(policy, input.TargetModules, ct);
        await _aegis.SaveChangesAsync(ct);
        await _cache.RemoveAsync("aegis:policies", ct);
        // Templates are read again after the save, so the response shows the attachments that were
        // actually stored.
        return Ok(ToDto(policy, await TemplatesOfAsync(policy.Id, ct)));
    }

    [HttpPut("{id:guid}")]
    public async Task<IActionResult> Update(Guid id, [FromBody] UpsertBusinessPolicyInput input, CancellationToken ct)
    {
        if (await RequirePolicyFeatureAsync(ct) is { } planGate) return planGate;
        if (Validate(input) is { } bad) return ApiResults.Problem(bad);

        var policy = await OwnPolicyAsync(id, ct);
        if (policy is null) return ApiResults.Problem(Application.Common.Error.NotFound("Policy not found."));

        // Old rules are deleted and the collection is cleared before Apply appends a fresh set
        // with new Ids and orders starting at 0.
        _aegis.Set<AegisPolicyRule>().RemoveRange(policy.Rules);
        policy.Rules.Clear();
        Apply(policy, input);
        foreach (var rule in policy.Rules)
        {
            // Each rule is marked Added explicitly so EF inserts it, even though its Guid key is
            // already set.
            _aegis.Entry(rule).State = EntityState.Added;
        }

        await AttachRoutesAsync(policy, input.TargetModules, ct);
        await _aegis.SaveChangesAsync(ct);
        await _cache.RemoveAsync("aegis:policies", ct);
        return Ok(ToDto(policy, await TemplatesOfAsync(policy.Id, ct)));
    }

    [HttpDelete("{id:guid}")]
    public async Task<IActionResult> Delete(Guid id, CancellationToken ct)
    {
        if (await RequirePolicyFeatureAsync(ct) is { } planGate) return planGate;
        var policy = await OwnPolicyAsync(id, ct);
        if (policy is null) return ApiResults.Problem(Application.Common.Error.NotFound("Policy not found."));

        // Attachments, rules and the policy are all removed in one SaveChangesAsync call.
        var attachments = await _aegis.RoutePolicies.Where(rp => rp.PolicyId == id).ToListAsync(ct);
        _aegis.RoutePolicies.RemoveRange(attachments);
        _aegis.Set<AegisPolicyRule>().RemoveRange(policy.Rules);
        _aegis.Policies.Remove(policy);
        await _aegis.SaveChangesAsync(ct);
        await _cache.RemoveAsync("aegis:policies", ct);
        return NoContent();
    }

    /// <summary>
    /// Access needs both an active plan and the "policies" feature; if either is missing, a
    /// Forbidden problem is returned.
    /// </summary>
    private async Task<IActionResult?> RequirePolicyFeatureAsync(CancellationToken ct)
    {
        var ent = await _entitlements.GetForUserAsync(_user.UserId, ct);
        return ent.IsActiveAccess && ent.Features.Contains("policies")
            ? null
            : ApiResults.Problem(Application.Common.Error.Forbidden("Access policies are not included in your current plan. Upgrade to manage them."));
    }

    /// <summary>
    /// Returns null both when the id does not exist and when it belongs to another business, so
    /// callers answer NotFound in either case. The entity is tracked along with its rules, which
    /// Update and Delete change.
    /// </summary>
    private async Task<AegisPolicy?> OwnPolicyAsync(Guid id, CancellationToken ct)
    {
        var prefix = Prefix;
        return await _aegis.Policies.Include(p => p.Rules)
            .FirstOrDefaultAsync(p => p.Id == id && p.Name.StartsWith(prefix), ct);
    }

    /// <summary>
    /// Effect, combinator, priority and IsSystem are overwritten with fixed values on every call,
    /// so they cannot be changed through this API.
    /// </summary>
    private void Apply(AegisPolicy policy, UpsertBusinessPolicyInput input)
    {
        policy.DisplayName = input.Title.Trim();
        policy.Description = input.Description;
        policy.Effect = "deny";
        policy.Combinator = "all";
        policy.Priority = 0;
        policy.IsActive = input.IsActive;
        policy.IsSystem = false;

        // The business claim rule always gets order 0, and the conditions follow in the order
        // time, day, IP. With only an IP range set, the ip_cidr rule gets order 1.
        var order = 0;
        // Always scope this policy to the caller's own company.
        policy.Rules.Add(NewRule(policy.Id, "claim", "eq", "X-Business-Id", _tenant.BusinessId.ToString(), order++));

        if (!string.IsNullOrWhiteSpace(input.TimeWindow))
            policy.Rules.Add(NewRule(policy.Id, "time_window", "eq", null, input.TimeWindow!.Trim(), order++));
        if (!string.IsNullOrWhiteSpace(input.DaysOfWeek))
            policy.Rules.Add(NewRule(policy.Id, "day_of_week", "in", null, input.DaysOfWeek!.Trim(), order++));
        // DenyOutsideIps selects nin and otherwise in; ToDto reads nin back as DenyOutsideIps =
        // true.
        if (!string.IsNullOrWhiteSpace(input.IpCidrs))
            policy.Rules.Add(NewRule(policy.Id, "ip_cidr", input.DenyOutsideIps ? "nin" : "in", null, input.IpCidrs!.Trim(), order++));
    }

    private static AegisPolicyRule NewRule(Guid policyId, string type, string op, string? attribute, string expected, int order)
        => new()
        {
            Id = Guid.NewGuid(),
            PolicyId = policyId,
            RuleType = type,
            Operator = op,
            Attribute = attribute,
            ExpectedValue = expected,
            Order = order,
        };

    private async Task<List<string>> TemplatesOfAsync(Guid policyId, CancellationToken ct)
        => await _aegis.RoutePolicies.AsNoTracking()
            .Join(_aegis.Routes, rp => rp.RouteId, r => r.Id, (rp, r) => new { rp.PolicyId, r.Template })
            .Where(a => a.PolicyId == policyId)
            .Select(a => a.Template)
            .ToListAsync(ct);

    private BusinessPolicyDto ToDto(AegisPolicy p, List<string> templates)
    {
        // If a type ever appears twice, FirstOrDefault takes the one with the lowest order.
        var rules = p.Rules.OrderBy(r => r.Order).ToList();
        // Modules are not stored; they are inferred from the templates. A policy attached to an
        // api/products route reports catalog. If no active route matched when it was saved, the
        // list comes back empty even though modules were sent. Names are sorted alphabetically.
        var targetModules = RoutePrefixesByModule
            .Where(kv => kv.Value.Any(prefix => templates.Any(t => t.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))))
            .Select(kv => kv.Key)
            .OrderBy(m => m)
            .ToList();
        var ipRule = rules.FirstOrDefault(r => r.RuleType == "ip_cidr");
        return new BusinessPolicyDto(
            p.Id,
            p.DisplayName,
            p.Description,
            p.Effect,
            targetModules,
            rules.FirstOrDefault(r => r.RuleType == "time_window")?.ExpectedValue,
            rules.FirstOrDefault(r => r.RuleType == "day_of_week")?.ExpectedValue,
            ipRule?.ExpectedValue,
            ipRule?.Operator is "nin" or "neq" or "not_in",
            p.IsActive);
    }

    /// <summary>
    /// Returns only the first failure found, in this order: title, modules, unknown module,
    /// conditions. Module names match without regard to case because of the dictionary's comparer.
    /// </summary>
    private static Application.Common.Error? Validate(UpsertBusinessPolicyInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Title)) return Application.Common.Error.Validation("A policy title is required.");
        if (input.TargetModules is null || input.TargetModules.Count == 0) return Application.Common.Error.Validation("Pick at least one module the policy applies to.");
        if (input.TargetModules.Any(m => !RoutePrefixesByModule.ContainsKey(m))) return Application.Common.Error.Validation("Unknown target module.");
        if (string.IsNullOrWhiteSpace(input.TimeWindow) && string.IsNullOrWhiteSpace(input.DaysOfWeek) && string.IsNullOrWhiteSpace(input.IpCidrs))
            return Application.Common.Error.Validation("Add at least one condition (time window, days, or IP range).");
        return null;
    }

    /// <summary>
    /// Worked example: " Night  Shift!" becomes "night--shift-", collapses to "night-shift-", and
    /// is trimmed to "night-shift". A title made only of symbols, such as "!!", ends as an empty
    /// slug.
    /// </summary>
    private static string Slug(string title)
    {
        var chars = title.Trim().ToLowerInvariant().Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray();
        var s = new string(chars);
        while (s.Contains("--")) s = s.Replace("--", "-");
        return s.Trim('-');
    }
}
