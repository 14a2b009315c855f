/*
 * Checks role claims on the user for an AegisRoleRequirement, with SuperAdmin members always
 * passing, and records failures in the format the result handler parses.
 */
using Microsoft.AspNetCore.Authorization;

namespace Aegis.Security.AspNetCore.Authorization;

public sealed class AegisRoleHandler : AuthorizationHandler<AegisRoleRequirement>
{
    protected override Task HandleRequirementAsync(AuthorizationHandlerContext ctx, AegisRoleRequirement req)
    {
        var user = ctx.User;
        // An unauthenticated user gets neither success nor a failure reason here.
        if (user?.Identity?.IsAuthenticated != true)
            return Task.CompletedTask;

        if (ctx.User.IsInRole("SuperAdmin"))
        {
            ctx.Succeed(req);
            return Task.CompletedTask;
        }

        var ok = req.Mode == "all"
            ? req.Roles.All(r => ctx.User.IsInRole(r))
            : req.Roles.Any(r => ctx.User.IsInRole(r));

        if (ok)
            ctx.Succeed(req);
        else
            ctx.Fail(new AuthorizationFailureReason(this,
                $"Required role(s) not present: {string.Join(req.Mode == "all" ? " AND " : " OR ", req.Roles)}."));

        return Task.CompletedTask;
    }
}
