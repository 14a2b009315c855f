using BusinessPlatform.Domain.Approvals;
using BusinessPlatform.Domain.Common;
using BusinessPlatform.Infrastructure.Persistence;
using Aegis.Security.Core.Abstractions;
using ITenantContext = BusinessPlatform.Domain.Common.ITenantContext;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Api.Approvals;

/// <summary>
/// Marks an action that needs an owner approval of the given kind. The check
/// itself is done by <c>OwnerApprovalFilter</c>.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class OwnerApprovalAttribute : TypeFilterAttribute
{
    public OwnerApprovalAttribute(ApprovalKind kind) : base(typeof(OwnerApprovalFilter))
    {
        // This supplies the constructor's kind argument. The filter's other parameters are
        // resolved from dependency injection per request.
        Arguments = [kind];
        // See RefuseWhenApprovalNeededAttribute — same reason, same value.
        Order = 2;
    }
}

/// <summary>
/// Refuses the action when its group is turned on in this business's
/// <c>approval.actions</c> and the caller cannot decide approvals, answering
/// 403 with <see cref="RefuseWhenApprovalNeededFilter.Refusal"/>.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class RefuseWhenApprovalNeededAttribute : TypeFilterAttribute
{
    public RefuseWhenApprovalNeededAttribute(ApprovalKind kind)
        : base(typeof(RefuseWhenApprovalNeededFilter))
    {
        Arguments = [kind];
        Order = 2;
    }
}

/// <summary>
/// The kind must appear in ApprovalPolicy.Groups. Otherwise GroupOf throws on any signed-in request
/// within a business.
/// </summary>
public sealed class RefuseWhenApprovalNeededFilter(
    ApprovalKind kind,
    AppDbContext db,
    ITenantContext tenant,
    ICurrentUser user,
    IPermissionEvaluator permissions) : IAsyncActionFilter
{
    /// <summary>
    /// What the caller is told, in Bangla and in English, the same on every
    /// request.
    /// </summary>
    public const string Refusal =
        "চেক বাউন্স মালিকের অনুমোদন লাগে — মালিক বা ম্যানেজারকে বলুন · "
        + "A bounced cheque needs the owner's approval. Ask the owner or a manager.";

    public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
    {
        // An aborted request cancels both the settings lookup and the permission lookup.
        var ct = context.HttpContext.RequestAborted;

        // Only signed-in callers within a business that has turned the group on.
        var needs = tenant.HasTenant
            && user.IsAuthenticated
            && (await ApprovalPolicy.LoadAsync(db, tenant.BusinessId, ct))
                .Contains(ApprovalPolicy.GroupOf(kind));

        // Callers who may decide approvals themselves are let through.
        var decides = needs && (await permissions.GetEffectiveStringsAsync(user.UserId, ct))
            .Contains("Approval.Decide");

        // The && chains short-circuit: callers with no tenant or no sign-in cost no query, and
        // permissions are only loaded when the group is on.
        if (needs && !decides)
        {
            // Setting Result without calling next stops the action and later filters from running.
            context.Result = new ObjectResult(new { error = Refusal })
            {
                StatusCode = StatusCodes.Status403Forbidden,
            };
            return;
        }

        // Reached when the group is off, the caller has no tenant or is not signed in, or the
        // caller holds Approval.Decide.
        await next();
    }
}
