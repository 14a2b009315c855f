/*
 * Blocks controller actions from this assembly unless they allow anonymous access, carry
 * AnyMemberAttribute, or each HTTP verb they map has a seeded rule for their lowercased template.
 * Each action id is decided once by Decide and the verdict is kept in a static cache shared by all
 * filter instances. Unguarded runs the same Decide to list the actions that would be refused.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;

namespace BusinessPlatform.Api.Security;

/// <summary>Refuses not-marked, anonymous-free own-assembly actions whose verb+template lack seeded guard rules.</summary>
// IAuthorizationFilter, cached per action id (no per-request endpoint inspection). It checks
// each mapped HTTP verb against the seeded route rules, so it refuses a POST/DELETE on a path
// that only has rules for GET/PUT.
public sealed class RouteRuleRequiredFilter(ILogger<RouteRuleRequiredFilter> log) : IAuthorizationFilter
{
    /// <summary>
    /// Verdicts by action id, with true meaning allowed; entries are never removed, so later
    /// changes to the seeded keys do not alter a cached verdict.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> Allowed = new();
    private static readonly System.Reflection.Assembly Ours = typeof(RouteRuleRequiredFilter).Assembly;

    public void OnAuthorization(AuthorizationFilterContext context)
    {
        if (context.ActionDescriptor is not ControllerActionDescriptor action) return;
        if (action.ControllerTypeInfo.Assembly != Ours) return;
        if (Allowed.GetOrAdd(action.Id, _ => Decide(action))) return;
        log.LogError("Refused {Method} {Template}: no route permission rule and not marked [AnyMember].", context.HttpContext.Request.Method, action.AttributeRouteInfo?.Template);
        // Setting Result short-circuits the pipeline with a 403 ProblemDetails body.
        context.Result = new ObjectResult(new ProblemDetails { Status = 403, Title = "Forbidden", Detail = "You don't have permission to do this." }) { StatusCode = 403 };
    }

    private static bool Decide(ControllerActionDescriptor action)
    {
        var meta = action.EndpointMetadata;
        if (meta.Any(m => m is IAllowAnonymous or AnyMemberAttribute)) return true;
        var template = action.AttributeRouteInfo?.Template?.ToLowerInvariant();
        // Actions without an attribute route template are refused.
        if (template is null) return false;
        var methods = meta.OfType<HttpMethodMetadata>().SelectMany(m => m.HttpMethods).ToList();
        // With no verb metadata, the action is checked as GET only.
        if (methods.Count == 0) methods = ["GET"];
        // Keys are the uppercase verb, a space and the lowercase template, so [HttpDelete] on
        // "Api/Orders/{id}" needs "DELETE api/orders/{id}".
        return methods.All(m => PlatformSecuritySeeder.RuledRouteKeys.Contains(m.ToUpperInvariant() + " " + template));
    }

    /// <summary>
    /// Entries read like "GET,HEAD Api/Items" in the template's original casing, with duplicates
    /// removed and ordinal sorting.
    /// </summary>
    public static IReadOnlyList<string> Unguarded(IEnumerable<ActionDescriptor> actions) =>
        actions.OfType<ControllerActionDescriptor>()
            .Where(a => a.ControllerTypeInfo.Assembly == Ours && !Decide(a))
            .Select(a => string.Join(",", a.EndpointMetadata.OfType<HttpMethodMetadata>().SelectMany(m => m.HttpMethods).DefaultIfEmpty("GET")) + " " + a.AttributeRouteInfo?.Template)
            .Distinct()
            .OrderBy(x => x, StringComparer.Ordinal)
            .ToList();
}
