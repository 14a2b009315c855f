/*
 * For each matched endpoint, loads three cached maps keyed "METHOD:template" (route permissions,
 * route roles and route ids), rebuilding any missing map from the repository with a five-minute
 * TTL. An endpoint with no mapping, no route id and no permission or role attribute passes
 * straight through. Otherwise the user must be authenticated and carry a user id, and then the
 * permission mapping, the role mapping and the route policies are checked in that order. Each
 * failure ends the request with a problem-details JSON body. Users in the SuperAdmin role skip all
 * three checks. The attributes only make authentication required; their values are not read here.
 */
using Aegis.Security.AspNetCore.Authorization;
using Aegis.Security.AspNetCore.Extensions;
using Aegis.Security.Core.Abstractions;
using Aegis.Security.Core.Entities;
using Aegis.Security.Core.Entities.Joins;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aegis.Security.AspNetCore.Middleware;

/// <summary>
/// Enforces the route permissions (<c>aegis:routes</c>), route roles
/// (<c>aegis:route-roles</c>) and route policies mapped to the matched
/// endpoint; every configured source must pass before the request
/// reaches the action. Endpoints carrying [AegisPermission] /
/// [AegisRole] metadata always require an authenticated user.
/// </summary>
public sealed class AegisRouteAuthorizationMiddleware
{
    /// <summary>
    /// Shared by all three maps, so repository changes to mappings may not be seen until the cached
    /// map expires.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromMinutes(5);
    private static readonly string RouteIdMapKey = "aegis:route-id-map";

    /// <summary>
    /// A Mode of "all" requires every listed entry; any other value, including the default "any",
    /// requires at least one.
    /// </summary>
    private sealed record RoutePermissionMapping(string[] Permissions, string Mode);
    private sealed record RouteRoleMapping(string[] Roles, string Mode);

    private readonly RequestDelegate _next;

    public AegisRouteAuthorizationMiddleware(RequestDelegate next)
    {
        _next = next;
    }

    public async Task InvokeAsync(
        HttpContext           ctx,
        IAegisRepo            repo,
        IPermissionEvaluator  eval,
        IAegisCache           cache,
        IPolicyEvaluator      policyEval)
    {
        var endpoint = ctx.GetEndpoint();
        // Endpoints that are not routed or that allow anonymous access skip every check, including
        // the attribute-driven authentication requirement.
        if (endpoint is null || endpoint.Metadata.GetMetadata<IAllowAnonymous>() is not null)
        {
            await _next(ctx);
            return;
        }

        var routeEndpoint   = endpoint as RouteEndpoint;
        // Non-route endpoints get an empty template, so their lookup key is just "METHOD:".
        var template        = routeEndpoint?.RoutePattern.RawText ?? string.Empty;
        var method          = ctx.Request.Method;

        var permMap = await cache.GetAsync<Dictionary<string, RoutePermissionMapping>>(
            "aegis:routes", ctx.RequestAborted);
        if (permMap is null)
        {
            // Case-insensitive, so "get:/api/x" and "GET:/API/X" resolve to the same entry.
            permMap = new Dictionary<string, RoutePermissionMapping>(StringComparer.OrdinalIgnoreCase);
            var perms = await repo.GetRoutePermissionsAsync(ctx.RequestAborted);
            foreach (var kv in perms)
            {
                // The repository's tuple becomes "Item1:Item2", e.g. ("GET", "/api/users/{id}")
                // becomes "GET:/api/users/{id}", the same shape as the lookup key built from the
                // request method and the raw route pattern.
                var key = $"{kv.Key.Item1}:{kv.Key.Item2}";
                permMap[key] = new RoutePermissionMapping(
                    kv.Value.Select(rp => rp.PermissionName).ToArray(),
                    kv.Value.FirstOrDefault()?.Mode ?? "any");
            }
            await cache.SetAsync(
                "aegis:routes",
                permMap,
                CacheTtl,
                ctx.RequestAborted);
        }

        var roleMap = await cache.GetAsync<Dictionary<string, RouteRoleMapping>>(
            "aegis:route-roles", ctx.RequestAborted);
        if (roleMap is null)
        {
            roleMap = new Dictionary<string, RouteRoleMapping>(StringComparer.OrdinalIgnoreCase);
            var roles = await repo.GetRouteRolesAsync(ctx.RequestAborted);
            foreach (var kv in roles)
            {
                var key = $"{kv.Key.Item1}:{kv.Key.Item2}";
                roleMap[key] = new RouteRoleMapping(
                    kv.Value.Select(rr => rr.RoleName).ToArray(),
                    kv.Value.FirstOrDefault()?.Mode ?? "any");
            }
            await cache.SetAsync(
                "aegis:route-roles",
                roleMap,
                CacheTtl,
                ctx.RequestAborted);
        }

        // Lookups use the raw route pattern text, not the concrete request path, so mappings must
        // be stored under the pattern.
        permMap.TryGetValue($"{method}:{template}", out var permMapping);
        roleMap.TryGetValue($"{method}:{template}", out var roleMapping);

        // Resolve route id for policy binding via cached route-id map.
        var routeIdMap = await cache.GetAsync<Dictionary<string, Guid>>(
            RouteIdMapKey, ctx.RequestAborted);
        if (routeIdMap is null)
        {
            var routes = await repo.ListRoutesAsync(ctx.RequestAborted);
            // ToDictionary throws if two routes produce the same method:template key, ignoring
            // case.
            routeIdMap = routes.ToDictionary(
                r => $"{r.HttpMethod}:{r.Template}",
                r => r.Id,
                StringComparer.OrdinalIgnoreCase);

            await cache.SetAsync(
                RouteIdMapKey,
                routeIdMap,
                CacheTtl,
                ctx.RequestAborted);
        }

        Guid? routeId = routeIdMap.TryGetValue($"{method}:{template}", out var rid) ? rid : null;

        var permAttr = endpoint.Metadata.GetMetadata<AegisPermissionAttribute>();
        var roleAttr = endpoint.Metadata.GetMetadata<AegisRoleAttribute>();
        // A route id alone is enough to require authentication, even if no permissions or roles
        // are mapped.
        bool staticHandled = permMapping?.Permissions?.Length > 0
            || roleMapping?.Roles?.Length > 0
            || routeId.HasValue;

        if (!staticHandled && permAttr is null && roleAttr is null)
        {
            await _next(ctx);
            return;
        }

        // A null user or identity counts as unauthenticated.
        if (!(ctx.User?.Identity?.IsAuthenticated ?? false))
        {
            await WriteProblem(ctx, 401, "Unauthenticated",
                "Authentication required for this endpoint.", template, method);
            return;
        }

        var userId = ctx.User.GetUserId();
        if (userId is null)
        {
            await WriteProblem(ctx, 401, "Unauthenticated",
                "User id claim missing from token.", template, method);
            return;
        }

        // SuperAdmin bypass.
        if (ctx.User.IsInRole("SuperAdmin"))
        {
            await _next(ctx);
            return;
        }

        if (permMapping?.Permissions?.Length > 0)
        {
            var perms = await eval.GetEffectiveStringsAsync(userId.Value, ctx.RequestAborted);
            // e.g. for Permissions ["a","b"] and a user holding only "a", "all" fails and "any"
            // passes.
            bool ok = permMapping.Mode == "all"
                ? permMapping.Permissions.All(perms.Contains)
                : permMapping.Permissions.Any(perms.Contains);

            if (!ok)
            {
                // The detail and missingPermissions list every mapped permission, not just the
                // ones the user lacks.
                await WriteProblem(ctx, 403, "Forbidden",
                    $"Required permission(s) not granted: {string.Join(
                        permMapping.Mode == "all" ? " AND " : " OR ",
                        permMapping.Permissions)}.",
                    template, method,
                    missingPermissions: permMapping.Permissions);
                return;
            }
        }

        if (roleMapping?.Roles?.Length > 0)
        {
            // Roles are checked against the principal's role claims through IsInRole, not against
            // the repository.
            bool ok = roleMapping.Mode == "all"
                ? roleMapping.Roles.All(ctx.User.IsInRole)
                : roleMapping.Roles.Any(ctx.User.IsInRole);

            if (!ok)
            {
                await WriteProblem(ctx, 403, "Forbidden",
                    $"Required role(s) not present: {string.Join(
                        roleMapping.Mode == "all" ? " AND " : " OR ",
                        roleMapping.Roles)}.",
                    template, method,
                    missingRoles: roleMapping.Roles);
                return;
            }
        }

        // Policies are evaluated only after the permission and role checks have passed.
        if (routeId.HasValue)
        {
            // Header lookup is case-insensitive.
            var hdr = ctx.Request.Headers
                .ToDictionary(h => h.Key, h => h.Value.ToString(),
                    StringComparer.OrdinalIgnoreCase) as IReadOnlyDictionary<string, string>;
            // The context snapshot holds the user, the remote IP (null when unknown), the current
            // UTC time and the headers. Multi-value headers are joined into one comma-separated
            // string.
            var policyCtx = new AegisPolicyContext(
                ctx.User,
                ctx.Connection.RemoteIpAddress?.ToString(),
                DateTimeOffset.UtcNow,
                hdr);

            var outcome = await policyEval.EvaluateRoutePoliciesAsync(routeId.Value, policyCtx, ctx.RequestAborted);
            if (outcome.Decision == PolicyDecision.Deny)
            {
                // Explicit deny reasons come first, followed by "unmet:" plus the name of each
                // allow policy that did not match.
                var reasons = outcome.DenyReasons
                    .Concat(outcome.UnmatchedAllowPolicies.Select(p => $"unmet:{p}"));

                await WriteProblem(
                    ctx,
                    403,
                    "Forbidden",
                    "Policy evaluation denied access for the current request context.",
                    template,
                    method,
                    missingPolicies: reasons.ToArray());
                return;
            }
        }

        await _next(ctx);
    }

    private static async Task WriteProblem(
        HttpContext ctx, int status, string title, string detail,
        string template, string method,
        string[]? missingPermissions = null,
        string[]? missingRoles       = null,
        string[]? missingPolicies    = null)
    {
        // Status and content type are set before serialization starts writing the response.
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/problem+json";

        // Null missing-lists are left out by WhenWritingNull, and property names are written in
        // camelCase.
        var body = new
        {
            type             = $"https://problems.example/errors/{(status == 401 ? "unauthenticated" : "forbidden")}",
            title            = title,
            status           = status,
            detail           = detail,
            instance         = method + " " + template,
            missingPermissions = missingPermissions,
            missingRoles       = missingRoles,
            missingPolicies    = missingPolicies,
        };

        // Written directly to the response body and cancelled if the client aborts.
        await JsonSerializer.SerializeAsync(
            ctx.Response.Body, body,
            new JsonSerializerOptions
            {
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                PropertyNamingPolicy   = JsonNamingPolicy.CamelCase,
            },
            ctx.RequestAborted);
    }
}
