/*
 * Defines the ABAC evaluation result and the contract that evaluates the policies attached to a
 * route, menu or role against an AegisPolicyContext. A result carries an Allow or Deny decision,
 * plus the deny reasons and the names of allow policies that did not match.
 */
using Aegis.Security.Core.Entities;

namespace Aegis.Security.Core.Abstractions;

public enum PolicyDecision { Allow, Deny }

public sealed record PolicyEvaluationResult(
    PolicyDecision Decision,
    IReadOnlyList<string> DenyReasons,
    IReadOnlyList<string> UnmatchedAllowPolicies);

public interface IPolicyEvaluator
{
    Task<PolicyEvaluationResult> EvaluateRoutePoliciesAsync(Guid routeId, AegisPolicyContext context, CancellationToken ct = default);
    Task<PolicyEvaluationResult> EvaluateMenuPoliciesAsync(Guid menuId, AegisPolicyContext context, CancellationToken ct = default);
    Task<PolicyEvaluationResult> EvaluateRolePoliciesAsync(Guid roleId, AegisPolicyContext context, CancellationToken ct = default);
}
