/*
 * Turns the outcome of authorization into the HTTP response. A success passes the request to the
 * next delegate, a challenge becomes a 401, and any other failure becomes a 403; both errors are
 * written as application/problem+json. For a 403, the failure reason messages are joined into the
 * detail. They are also parsed back into lists of missing permissions and roles, which depends on
 * the exact text the Aegis permission and role handlers write.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.AspNetCore.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Aegis.Security.AspNetCore.Authorization;

/// <summary>
/// Framework-recommended hook that controls how authorization outcomes are surfaced to the
/// HTTP pipeline. Forbidden responses are emitted as RFC 7807 Problem Details with the
/// missing permission / role strings included for UI diagnostics.
/// </summary>
public sealed class AegisAuthorizationResultHandler : IAuthorizationMiddlewareResultHandler
{
    /// <summary>
    /// Null fields are left out, so a 401 body, or a 403 with no parsed names, carries no
    /// missingPermissions or missingRoles keys; property names are camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public async Task HandleAsync(
        RequestDelegate next,
        HttpContext context,
        AuthorizationPolicy policy,
        PolicyAuthorizationResult result)
    {
        if (result.Succeeded)
        {
            await next(context);
            return;
        }

        // Checked before the 403 path, so a challenged caller gets a 401 with no permission or
        // role lists.
        if (result.Challenged)
        {
            await WriteProblem(context, 401, "Unauthenticated", "Authentication is required to access this endpoint.");
            return;
        }

        // Capture the reason strings emitted by our handlers (PermissionHandler.Fail / RoleHandler.Fail).
        var reasons = result.AuthorizationFailure?.FailureReasons
                        .Select(r => r.Message)
                        .Where(m => !string.IsNullOrWhiteSpace(m))
                        .ToList() ?? [];

        // When no handler gave a reason, the generic text is used, for example when the permission
        // handler returns early for a user without an id.
        var detail = reasons.Count > 0 ? string.Join(" ", reasons) : "You do not have permission to access this resource.";

        var (permissions, roles) = ExtractMissing(reasons);

        await WriteProblem(context, 403, "Forbidden", detail, permissions, roles);
    }

    // Our handlers format: "Required permission(s) not granted: Permission.Code." or "Required role(s) not present: RoleName."
    private static (string[]? permissions, string[]? roles) ExtractMissing(IReadOnlyList<string> reasons)
    {
        var perms = new List<string>();
        var roles = new List<string>();

        foreach (var reason in reasons)
        {
            if (reason.StartsWith("Required permission(s) not granted: ", StringComparison.Ordinal))
            {
                // Example: "Required permission(s) not granted: orders.read AND orders.write."
                // leaves "orders.read AND orders.write", which SplitList turns into orders.read
                // and orders.write.
                var sub = reason["Required permission(s) not granted: ".Length..].TrimEnd('.');
                perms.AddRange(SplitList(sub));
            }
            else if (reason.StartsWith("Required role(s) not present: ", StringComparison.Ordinal))
            {
                var sub = reason["Required role(s) not present: ".Length..].TrimEnd('.');
                roles.AddRange(SplitList(sub));
            }
        }

        // Empty lists become null so the serializer leaves those keys out of the body.
        return (perms.Count > 0 ? perms.ToArray() : null, roles.Count > 0 ? roles.ToArray() : null);
    }

    // Handles both " AND " and " OR " separators
    private static IEnumerable<string> SplitList(string s) =>
        s.Replace(" AND ", "|").Replace(" OR ", "|")
         .Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static async Task WriteProblem(
        HttpContext ctx,
        int status,
        string title,
        string detail,
        string[]? missingPermissions = null,
        string[]? missingRoles = null)
    {
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/problem+json";
        var problem = new
        {
            type = $"https://docs.example/errors/{(status == 401 ? "unauthenticated" : "forbidden")}",
            title,
            status,
            detail,
            missingPermissions,
            missingRoles
        };
        // Status and content type are set before the body is written, because headers go out once
        // writing starts; the request-abort token cancels the write if the client disconnects.
        await JsonSerializer.SerializeAsync(ctx.Response.Body, problem, JsonOpts, ctx.RequestAborted);
    }
}
