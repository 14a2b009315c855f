using BusinessPlatform.Application.Branches;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.AspNetCore.Mvc.Filters;

namespace BusinessPlatform.Api.Common;

/// <summary>
/// Confines the request's database context to the caller's branch when the caller is
/// pinned to one. It applies to every endpoint carrying this attribute, so no endpoint
/// has to remember the rule itself.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public sealed class BranchScopedStaffAttribute : Attribute, IAsyncActionFilter
{
    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        var services = context.HttpContext.RequestServices;
        var branchAccess = services.GetRequiredService<IBranchAccess>();
        var scope = await branchAccess.GetAsync(context.HttpContext.RequestAborted);

        // Pinned → scoped: the context carries the branch and the current user along.
        // Unpinned users are left untouched.
        if (scope.PinnedBranchId is { } branchId)
        {
            // The context is resolved from the request's services, so these settings only affect
            // the instance the action itself receives.
            var db = services.GetRequiredService<AppDbContext>();
            db.HrBranchScope = branchId;
            db.HrScopeUserId = services.GetRequiredService<ICurrentUser>().UserId;
        }

        // The branch scope is set before the action runs, so every query the action issues through
        // this request's context already sees it.
        await next();
    }
}
