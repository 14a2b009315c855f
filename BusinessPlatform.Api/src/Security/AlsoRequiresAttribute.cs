using Aegis.Security.Core.Abstractions;
using BusinessPlatform.Domain.Common;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BusinessPlatform.Api.Security;

/// <summary>
/// Composition annotation: "this endpoint also requires this
/// permission". Stack multiple on a single endpoint method to
/// require all of them; combine with the global
/// <see cref="AnyMemberAttribute"/> so the standard
/// <c>[Authorize]</c> check stays in place.
///
/// Usage:
/// <code>
/// [Authorize]
/// [AlsoRequires(Permissions.Exhibitors.View)]
/// public async Task&lt;IActionResult&gt; Get(...) { ... }
/// </code>
///
/// Distinct from Aegis's <c>[Permission(...)]</c> in semantics:
/// Aegis's attribute is a single-permission gate that goes
/// through Aegis's full permission engine (custom handlers,
/// async evaluators, ...). This attribute is a quick "is the
/// caller holder of one more permission?" check that goes
/// straight to <see cref="IPermissionEvaluator"/> without
/// the engine's overhead — appropriate for the convention-rule
/// use case where we just want a sanity check.
/// </summary>
[AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
public sealed class AlsoRequiresAttribute : TypeFilterAttribute
{
    public AlsoRequiresAttribute(string permission)
        : base(typeof(AlsoRequiresFilter))
    {
        // The permission is handed to TypeFilterAttribute as a constructor argument, so it fills
        // the filter's string parameter. ICurrentUser and IPermissionEvaluator come from
        // dependency injection for each request.
        Arguments = [permission];
    }
}

/// <summary>
/// This is a separate public type so TypeFilterAttribute can build it. It must stay an
/// authorization filter so it runs before model binding and the action.
/// </summary>
public sealed class AlsoRequiresFilter(
    string permission,
    ICurrentUser user,
    IPermissionEvaluator permissions) : IAsyncAuthorizationFilter
{
    public async Task OnAuthorizationAsync(AuthorizationFilterContext context)
    {
        // The && short-circuits, so an unauthenticated caller is denied without any lookup.
        // Passing RequestAborted lets the lookup stop when the client disconnects.
        var ok = user.IsAuthenticated
            && (await permissions.GetEffectiveStringsAsync(
                    user.UserId, context.HttpContext.RequestAborted))
                .Contains(permission);

        // The filter only sets a result on denial. Leaving Result null lets the pipeline continue,
        // so several stacked attributes each deny on their own, and the endpoint runs only if all
        // pass.
        if (!ok)
        {
            // Empty-deny matches Aegis's behaviour: never silently
            // permit. The endpoint is already [Authorize]d so the
            // 401 has presumably already fired (or the user just
            // needs a different role); reaching here means the
            // [AlsoRequires] gate denied them.
            context.Result = new ObjectResult(new ProblemDetails
            {
                Status = StatusCodes.Status403Forbidden,
                Title  = "Forbidden",
                Detail = "You don't have permission to do this.",
            })
            { StatusCode = StatusCodes.Status403Forbidden };
        }
    }
}
