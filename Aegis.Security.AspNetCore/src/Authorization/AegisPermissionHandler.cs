/*
 * Checks an AegisPermissionRequirement against the permission strings the evaluator returns for
 * the current user, letting SuperAdmin members through without a lookup. In all mode every listed
 * code must be granted; otherwise one is enough.
 */
using Aegis.Security.AspNetCore.Extensions;
using Aegis.Security.Core.Abstractions;
using Microsoft.AspNetCore.Authorization;

namespace Aegis.Security.AspNetCore.Authorization;

public sealed class AegisPermissionHandler : AuthorizationHandler<AegisPermissionRequirement>
{
    private readonly IPermissionEvaluator _eval;

    public AegisPermissionHandler(IPermissionEvaluator eval) => _eval = eval;

    protected override async Task HandleRequirementAsync(
        AuthorizationHandlerContext ctx, AegisPermissionRequirement req)
    {
        var userId = ctx.User.GetUserId();
        // With no user id the requirement is neither met nor failed, so the policy fails without a
        // reason.
        if (userId is null) return;

        // Super admin shortcut — no DB round-trip needed
        if (ctx.User.IsInRole("SuperAdmin"))
        {
            ctx.Succeed(req);
            return;
        }

        var granted = await _eval.GetEffectiveStringsAsync(userId.Value);
        var ok = req.Mode == "all"
            ? req.Permissions.All(p => granted.Contains(p))
            : req.Permissions.Any(p => granted.Contains(p));

        // The result handler parses this failure text, so its prefix and separators must stay in
        // step with ExtractMissing.
        if (ok)
            ctx.Succeed(req);
        else
            ctx.Fail(new AuthorizationFailureReason(this,
                $"Required permission(s) not granted: {string.Join(req.Mode == "all" ? " AND " : " OR ", req.Permissions)}."));
    }
}
